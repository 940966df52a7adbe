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
    }
}
