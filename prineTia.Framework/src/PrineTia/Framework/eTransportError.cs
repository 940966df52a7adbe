/*
 * Holds why a transport failed; None means no error, ClosedByHost is 9.
 */
namespace prineTia.Framework
{
    /// <summary>
    /// Base names count from None (0) to ClosedByHost (9). ERROR_OUT (60), RESOURCE_IN_USE (61),
    /// RESOURCE_BUSY (80), LocalClosed (120) and ConnectionRefused (121) are fixed numbers outside
    /// that range, so a test such as value &lt;= ClosedByHost is false for them and a switch over
    /// base names matches none of them.
    /// </summary>
    public enum eTransportError
    {
        /// <summary>
        /// None is 0, the default of an unset field, so an error never assigned reads as no error.
        /// </summary>
        None,
        IoError,
        Timeout,
        CallbackException,
        SslException,
        DnsError,
        InvalidClient,
        PathNotFound,
        Fatal,
        /// <summary>
        /// A base member appended here would take 10, which no name below uses.
        /// </summary>
        ClosedByHost,

        // 055 ServerSocket
        Exception = IoError,
        ResourceNotFound = InvalidClient,
        ServiceUnavailable = SslException,
        Application = CallbackException,
        // 068 ClientSerial
        teConnectionUnavailable = IoError,
        teCallbackException = CallbackException,
        // 074 DataServer
        eIoError = IoError,
        eTimeout = Timeout,
        // 056 ClientTunnel
        InvalidSocket = InvalidClient,
        ConnectionReset = ClosedByHost,
        ConnectionTerminated = Fatal,
        // 021 LabPakResultsIn
        ResourceClose = ClosedByHost,
        CommunicationsError = IoError,
        // 031 LabPakOrdersOut
        ResourceNotAvailable = IoError,
        ResourceClosedUnexpectedly = ClosedByHost,
        // 016 ShimadzuCSV
        eConnectionError = IoError,
        // 032 MiniCap
        TE_Closed = ClosedByHost,
        /// <summary>
        /// TE_OpenFailed maps a failed open to IoError (1), whereas names such as CONNECT_FAIL,
        /// eOpenFailed and OPEN_FAILURE map it to Timeout (2).
        /// </summary>
        TE_OpenFailed = IoError,
        // 036 Abacus
        IO_ERROR = IoError,
        PATH_NOT_FOUND = PathNotFound,
        TIMEOUT = Timeout,
        // 050 API3000
        TRANSPORT_ERROR_OTHER = IoError,

        // 003 Excell22
        qTeLostConnection = IoError,
        qTeUnableToOpen = Timeout,
        // 007 Obvelio
        CONNECT_FAIL = Timeout,
        WRITE_FAIL = IoError,
        // 010 BioRadD10
        ERROR_IN = IoError,
        /// <summary>
        /// ERROR_OUT is set as a number, not a base name, so it keeps 60 if the base block is
        /// reordered.
        /// </summary>
        ERROR_OUT = 60,
        // 013 Pentra60
        RESOURCE_NOT_FOUND = InvalidClient,
        RESOURCE_IN_USE = 61,
        // 015 DSX
        CONNECT_FAILED = Timeout,
        CONNECTION_LOST = IoError,
        // 019 Architect
        eShutdown = ClosedByHost,
        eConnectLost = IoError,
        // 023 GenericASTM
        ConnectionFailed = Timeout,
        InvalidResource = InvalidClient,
        // 030 Liasys330
        TransportError_PortClosed = ClosedByHost,
        TransportError_PortLost = IoError,
        // 037 SysmexXP
        CLOSED = ClosedByHost,
        CONNECTION_FAILED = Timeout,
        // 040 DCAVantage
        ResourceClosed = ClosedByHost,
        // 043 AsIsASTM
        TE_CONNECT_FAILED = Timeout,
        TE_GENERIC = IoError,
        // 005 BS200
        LocalClosed = 120,
        /// <summary>
        /// LocalClosed (120) is kept apart from RemoteClosed (9), so a test for ClosedByHost
        /// matches RemoteClosed but not LocalClosed.
        /// </summary>
        RemoteClosed = ClosedByHost,
        // 018 AllScriptsOrders
        Disconnected = ClosedByHost,
        ConnectionRefused = 121,
        // 059 CLC720
        kvTeClosed = ClosedByHost,
        // 070 AbacusHL7
        LostConnection = ClosedByHost,
        // 077 LiteDM
        FAIL = IoError,
        // 082 Shimadzu
        // 044 Abaxis
        TERR_RESOURCE_FAILED = Fatal,
        TERR_TRANSPORT_FAILED = IoError,
        // 045 Pentra400 (ClientSocket posts Timeout for a failed open)
        Opening = Timeout,
        Closed = ClosedByHost,
        // 047 Panther
        socket_error_read = IoError,
        resource_closed = ClosedByHost,
        // 048 Vitros250
        RESOURCE_NOT_CONFIG = PathNotFound,
        RESOURCE_NOT_OPERATIONAL = IoError,
        // 052 Act2Diff
        eResourceNotExists = PathNotFound,
        eOpenFailed = Timeout,
        // 053 Pictus
        PHYSICALLY_REMOVED = IoError,
        RESOURCE_BUSY = 80,
        // 058 Liaison
        ResourceOpenFailed = Timeout,
        // 060 Liasys450
        FAILURE = IoError,
        INSTRUMENT = ClosedByHost,
        // 071 AccessII
        ConnectionLost = IoError,
        // 080 Pictus400
        TEMPORARY_FAILURE = Timeout,
        GENERIC_DISCONNECT = IoError,
        // 084 SysmexXS
        LINK_IS_LOST = IoError,
        RESOURCE_FAILURE = Fatal,
        // 041 LabelPrinter
        eCONNECTION_ESTABLISHMENT_ERROR = Timeout,
        eCONNECTION_RESET = IoError,
        eCONNECTION_CLOSED = ClosedByHost,
        // 046 Vidas30
        CannotConnectToVehicle = Timeout,
        LostConnectionToVehicle = IoError,
        // 072 AU400
        PortUnavailable = Timeout,
        ReadAbort = IoError,
        // 073 CX5
        OPEN_FAILURE = Timeout,
        /// <summary>
        /// CONNECTION_CLOSED is IoError (1), while eCONNECTION_CLOSED and CLOSED are ClosedByHost
        /// (9): similar names do not share a value.
        /// </summary>
        CONNECTION_CLOSED = IoError,
        // 075 Envoy500
        ConnectFailure = Timeout,
        /// <summary>
        /// ShutDown is IoError (1), but eShutdown is ClosedByHost (9).
        /// </summary>
        ShutDown = IoError,
    }
}
