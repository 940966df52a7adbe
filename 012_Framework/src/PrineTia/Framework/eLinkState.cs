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

        // 003 Excell22
        qLsConnecting = Connecting,
        qLsOnline = Established,
        qLsOffline = Disconnected,
        qLsDestroying = ShuttingDown,
        // 007 Obvelio
        INITIALIZING = Connecting,
        AVAILABLE = Established,
        DISCONNECTED = Disconnected,
        SHUTTING_DOWN = ShuttingDown,
        // 010 BioRadD10
        ATTEMPT_CON = Connecting,
        CONNECTED = Established,
        DISABLED = Disconnected,
        GRACEFUL_DISCON = ShuttingDown,
        // 013 Pentra60 (and 015 DSX; CONNECTED, DISCONNECTED above)
        CONNECTING = Connecting,
        DESTROYING = ShuttingDown,
        // 015 DSX
        OFFLINE = Disconnected,
        // 019 Architect
        eConnecting = Connecting,
        eConnected = Established,
        eDisconnected = Disconnected,
        eDestroying = ShuttingDown,
        // 023 GenericASTM
        LinkOk = Established,
        Exiting = ShuttingDown,
        // 030 Liasys330
        LinkState_Connecting = Connecting,
        LinkState_Connected = Established,
        LinkState_Disconnected = Disconnected,
        LinkState_Destroying = ShuttingDown,
        // 037 SysmexXP (CONNECTED, SHUTTING_DOWN above)
        LISTENING = Connecting,
        IDLE = Disconnected,
        // 040 DCAVantage (Connected, Closed above)
        Opening = Connecting,
        Closing = ShuttingDown,
        // 043 AsIsASTM
        LS_OPENING = Connecting,
        LS_OPEN = Established,
        LS_CLOSING = ShuttingDown,
        LS_UNKNOWN = Disconnected,
    }
}
