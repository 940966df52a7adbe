/*
 * Holds byte-sized message types with explicit values 0 to 41; the number identifies a message, so
 * existing numbers must not change.
 */
namespace prineTia.Framework
{
    public enum kvMessageType : byte
    {
        None                =  0,
        Login               =  1,
        Results             =  2,
        Order               =  3,
        ADT                 =  4,
        Status              =  5,
        Upload              =  6,
        DeviceInfo          =  7,
        HeartBeat           =  8,
        Billing             =  9,
        Fax                 = 10,
        StatusReport        = 11,
        Print               = 12,
        Tunnel              = 13,
        /// <summary>
        /// Request and response types usually come as adjacent pairs, e.g. 14/15 and 30/31. The
        /// Info pair is reversed: InfoResponse is 17 and InfoRequest 18.
        /// </summary>
        RpcRequest          = 14,
        RpcResponse         = 15,
        Email               = 16,
        InfoResponse        = 17,
        InfoRequest         = 18,
        /// <summary>
        /// Values 19 to 26 are the xPortal message family.
        /// </summary>
        xPortalLicense      = 19,
        xPortalResults      = 20,
        xPortalOrder        = 21,
        xPortalCompendium   = 22,
        xPortalFileInfo     = 23,
        xPortalLicenseResponse = 24,
        xPortalAccessionBlock = 25,
        xPortalWebInit      = 26,
        WebLogin            = 27,
        WebOrderAvailable   = 28,
        WebAckNak           = 29,
        QueryTunnelRequest  = 30,
        QueryTunnelResponse = 31,
        QueryServerRequest  = 32,
        QueryServerResponse = 33,
        xLabBroadcast       = 34,
        WebPortalReport     = 35,
        AttachmentReport    = 36,
        OutboundOrders      = 37,
        InBoundResults      = 38,
        WpdsUpdate          = 39,
        /// <summary>
        /// Logout (40) pairs with Login (1), far apart because values were appended in order.
        /// </summary>
        Logout              = 40,
        Version             = 41,
    }
}
