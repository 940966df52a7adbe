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
        // 044 Abaxis
        LINK_DISCONNECTING = ShuttingDown,
        LINK_DOWN = Disconnected,
        LINK_CONNECTING = Connecting,
        LINK_UP = Established,
        // 045 Pentra400
        Online = Established,
        Offline = Disconnected,
        StopRunning = ShuttingDown,
        // 047 Panther
        closing = ShuttingDown,
        inactive = Disconnected,
        connecting = Connecting,
        connected = Established,
        // 048 Vitros250
        LINKTERM = ShuttingDown,
        OFFLINE = Disconnected,
        CONNECTING = Connecting,
        CONNECTED = Established,
        // 052 Act2Diff
        eOpening = Connecting,
        eOpen = Established,
        eClosing = ShuttingDown,
        eClosed = Disconnected,
        // 053 Pictus
        LINK_CONNECTED = Established,
        LINK_CLOSED = Disconnected,
        LINK_DESTROYED = ShuttingDown,
        // 058 Liaison
        ShutDown = ShuttingDown,
        // 060 Liasys450
        Opening = Connecting,
        Destroying = ShuttingDown,
        // 071 AccessII
        PENDING = Connecting,
        ENABLED = Established,
        DISABLED = Disconnected,
        UNINITIALIZED = Disconnected,
        // 080 Pictus400
        OPENRESOURCE = Connecting,
        NOT_CONNECTED = Disconnected,
        CLOSING_RESOURCE = ShuttingDown,
        // 084 SysmexXS
        LINKSTATE_CONNECTING = Connecting,
        LINKSTATE_OPEN = Established,
        LINKSTATE_CLOSING = ShuttingDown,
        LINKSTATE_CLOSED = Disconnected,
    }
}
