using System;

namespace prineTia.Framework
{
    /// <summary>
    /// Byte-backed message types, from login and results through portal, query, broadcast and
    /// version traffic.
    /// </summary>
    public enum kvMessageType : byte
    {
        None,
        Login,
        Results,
        Order,
        ADT,

        Status,
        Upload,
        DeviceInfo,
        HeartBeat,
        Billing,

        /// <summary>
        /// Fax is value 10; values run None at 0 to xEventBroadcast at 43.
        /// </summary>
        Fax,
        StatusReport,
        Print,
        Tunnel,
        RpcRequest,

        RpcResponse,
        Email,
        InfoResponse,
        InfoRequest,
        xPortalLicense,

        xPortalResults,
        xPortalOrder,
        xPortalCompendium,
        xPortalFileInfo,
        xPortalLicenseResponse,

        xPortalAccessionBlock,
        xPortalWebInit,
        WebLogin,
        WebOrderAvailable,
        WebAckNak,

        QueryTunnelRequest,
        QueryTunnelResponse,
        QueryServerRequest,
        QueryServerResponse,
        xLabBroadcast,

        WebPortalReport,
        AttachmentReport,
        WebPortalAddUpdate,
        /// <summary>
        /// Spelled OutboundOrders here but OutBoundOrders in kvDeviceType; Enum.Parse is
        /// case-sensitive by default, so one spelling will not parse as the other.
        /// </summary>
        OutboundOrders,
        InBoundResults,

        WpdsUpdate,
        Logout,
        Version,
        xEventBroadcast
    }
}
