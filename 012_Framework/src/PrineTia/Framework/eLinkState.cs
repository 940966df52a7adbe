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
        // 041 LabelPrinter (closed by the printer: reconnects, as when disconnected, once a label waits)
        eDC1_FROM_CONN = Disconnected,
        eCR1_FROM_CONN = Disconnected,
        eCR2_TO_CONN = Connecting,
        eCR4_FROM_CONN = Established,
        eDC2_TO_CONN = ShuttingDown,
        eIO_FROM_CONN = Error,
        eCLOSED = eLdtChannelClosed,
        // 046 Vidas30
        ATTEMPTING_LINK_OPEN = Connecting,
        READY = Established,
        DEMANDING_CLOSED = Disconnected,
        // 062 Medonic
        LINK_CONNECT_INIT = Connecting,
        // 073 CX5
        CONNECTING = Connecting,
        CONNECTED = Established,
        DETACHING = ShuttingDown,
        DETACHED = Disconnected,
        // 075 Envoy500
        Initialized = Connecting,
        TearDownInProgress = ShuttingDown,
    }
}
