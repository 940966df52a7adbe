/*
 * Holds link states with implicit numbers from 0 (Disconnected) to 10 (Retry).
 */
namespace prineTia.Framework
{
    /// <summary>
    /// Members without an initializer count up from the previous one, so Disconnected is 0,
    /// Established 4, ShuttingDown 5, Error 6 and Retry 10. Names sharing a value cannot label
    /// separate cases of one switch, and ToString on a shared value returns one of its names with
    /// no promise which.
    /// </summary>
    public enum eLinkState
    {
        Disconnected,
        Connecting,
        LoggingIn,
        /// <summary>
        /// No name below maps to NotAuthorized (3) or to Pending (9).
        /// </summary>
        NotAuthorized,
        Established,
        ShuttingDown,
        Error,
        LoggedIn,
        WaitingForStatus,
        Pending,
        /// <summary>
        /// A base member appended after Retry would take 11 and collide with eLdtChannelClosed,
        /// LS_TERM and eCLOSED.
        /// </summary>
        Retry,

        // 074 DataServer
        eLdtUninit = Disconnected,
        eLdtChannelConnecting = Connecting,
        eLdtChannelOpened = LoggingIn,
        /// <summary>
        /// These names compare by base number, not in their listed order: Opened is 2, OrderActive
        /// 4, Authenticated 7 and Ready 8, so eLdtChannelAuthenticated &lt; eLdtChannelReady
        /// although OrderActive is listed earlier.
        /// </summary>
        eLdtChannelReady = WaitingForStatus,
        eLdtChannelAuthenticated = LoggedIn,
        eLdtChannelOrderActive = Established,
        eLdtChannelClosing = ShuttingDown,
        /// <summary>
        /// Retry + 1 is 11, the only value in this enum with no base name; it shifts if a base
        /// member is added or removed.
        /// </summary>
        eLdtChannelClosed = Retry + 1,
        // 056 ClientTunnel
        LS_IDLE = Disconnected,
        LS_CONNECTING = Connecting,
        LS_CONNECTED = Established,
        LS_DISCONNECTING = ShuttingDown,
        LS_ERROR = Error,
        /// <summary>
        /// LS_TERM is 11 through eLdtChannelClosed, apart from LS_IDLE (0) and LS_DISCONNECTING
        /// (5).
        /// </summary>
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
        /// <summary>
        /// eLinkTransportError, LS_ERROR, LS_BLOCKED and eIO_FROM_CONN share Error (6).
        /// </summary>
        eLinkTransportError = Error,
        // 059 CLC720
        kvLsWaitForOpenResource = Connecting,
        kvLsOpen = Established,
        kvLsClosing = ShuttingDown,
        kvLsSeekingResource = Disconnected,
        // 070 AbacusHL7
        NotConnected = Disconnected,
        // 077 LiteDM
        LINKED = Established,
        DISCONNECTING = ShuttingDown,
        // 081 PracticeFusionOrders
        LS_OFFLINE = Disconnected,
        LS_BLOCKED = Error,
        // 082 Shimadzu
        Listening = Established,
        CLOSING = ShuttingDown,
        Uninitialized = Disconnected,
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
        // 071 AccessII
        PENDING = Connecting,
        ENABLED = Established,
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
        // 041 LabelPrinter (closed by the printer: reconnects, as when disconnected, once a label waits)
        eDC1_FROM_CONN = Disconnected,
        /// <summary>
        /// eDC1_FROM_CONN and eCR1_FROM_CONN are both 0, so once stored they are equal.
        /// </summary>
        eCR1_FROM_CONN = Disconnected,
        eCR2_TO_CONN = Connecting,
        eCR4_FROM_CONN = Established,
        eDC2_TO_CONN = ShuttingDown,
        eIO_FROM_CONN = Error,
        /// <summary>
        /// eCLOSED is 11, not Disconnected (0), so a test for Disconnected misses it.
        /// </summary>
        eCLOSED = eLdtChannelClosed,
        // 046 Vidas30
        ATTEMPTING_LINK_OPEN = Connecting,
        READY = Established,
        DEMANDING_CLOSED = Disconnected,
        // 062 Medonic
        LINK_CONNECT_INIT = Connecting,
        // 073 CX5
        DETACHING = ShuttingDown,
        DETACHED = Disconnected,
        // 075 Envoy500
        Initialized = Connecting,
        TearDownInProgress = ShuttingDown,
    }
}
