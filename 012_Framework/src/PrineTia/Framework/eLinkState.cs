/*
 * Holds link states with implicit numbers from 0 (Disconnected) to 10 (Retry).
 */
namespace prineTia.Framework
{
    public enum eLinkState
    {
        Disconnected,
        Connecting,
        LoggingIn,
        NotAuthorized,
        Established,
        ShuttingDown,
        Error,
        LoggedIn,
        WaitingForStatus,
        Pending,
        Retry,

        // 074 DataServer
        eLdtUninit = Disconnected,
        eLdtChannelConnecting = Connecting,
        eLdtChannelOpened = LoggingIn,
        eLdtChannelReady = WaitingForStatus,
        eLdtChannelAuthenticated = LoggedIn,
        eLdtChannelOrderActive = Established,
        eLdtChannelClosing = ShuttingDown,
        eLdtChannelClosed = Retry + 1,
        // 056 ClientTunnel
        LS_IDLE = Disconnected,
        LS_CONNECTING = Connecting,
        LS_CONNECTED = Established,
        LS_DISCONNECTING = ShuttingDown,
        LS_ERROR = Error,
        LS_TERM = eLdtChannelClosed,
        // 021 LabPakResultsIn
        Connected = Established,
        Disconnecting = ShuttingDown,
        // 031 LabPakOrdersOut
        Closed = Disconnected,
        WaitingForResourceOpen = Connecting,
        Open = Established,
        ClosingConnection = ShuttingDown,
        // 005 BS200
        CommLinkWantConnect = Connecting,
        CommLinkConnected = Established,
        CommLinkDisconnected = Disconnected,
        CommLinkWantDisconnect = ShuttingDown,
        // 018 AllScriptsOrders
        Destroying = ShuttingDown,
        // 057 PracticeFusionResults
        eLinkStateOpening = Connecting,
        eLinkStateOpen = Established,
        eLinkStateClosing = ShuttingDown,
        eLinkStateClosed = Disconnected,
        eLinkTransportError = Error,
        // 059 CLC720
        kvLsWaitForOpenResource = Connecting,
        kvLsOpen = Established,
        kvLsClosing = ShuttingDown,
        kvLsSeekingResource = Disconnected,
        // 070 AbacusHL7
        Closing = ShuttingDown,
        NotConnected = Disconnected,
        // 077 LiteDM
        CONNECTING = Connecting,
        LINKED = Established,
        DISCONNECTING = ShuttingDown,
        DISCONNECTED = Disconnected,
        // 081 PracticeFusionOrders
        LS_OPEN = Established,
        LS_OFFLINE = Disconnected,
        LS_BLOCKED = Error,
        // 082 Shimadzu
        Opening = Connecting,
        Listening = Established,
        CLOSING = ShuttingDown,
        Uninitialized = Disconnected,
    }
}
