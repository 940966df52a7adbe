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
        // 016 ShimadzuCSV
        eLinkConnecting = Connecting,
        eLinkConnected = Established,
        eLinkDisconnected = Disconnected,
        eLinkStopped = ShuttingDown,
        // 032 MiniCap
        eLinkState_Connecting = Connecting,
        eLinkState_Connected = Established,
        eLinkState_Disconnected = Disconnected,
        // 050 API3000
        LINK_PENDING = Connecting,
        LINK_ACTIVE = Established,
        LINK_INACTIVE = Disconnected,
        LINK_RELEASED = ShuttingDown,
    }
}
