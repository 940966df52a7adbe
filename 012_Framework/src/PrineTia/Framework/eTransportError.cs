/*
 * Holds why a transport failed; None means no error, ClosedByHost is 9.
 */
namespace prineTia.Framework
{
    public enum eTransportError
    {
        None,
        IoError,
        Timeout,
        CallbackException,
        SslException,
        DnsError,
        InvalidClient,
        PathNotFound,
        Fatal,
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
    }
}
