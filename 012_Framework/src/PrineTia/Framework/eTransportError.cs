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
        // 005 BS200
        LocalClosed = 120,
        RemoteClosed = ClosedByHost,
        // 018 AllScriptsOrders
        Disconnected = ClosedByHost,
        ConnectionRefused = 121,
        // 059 CLC720
        kvTeClosed = ClosedByHost,
        // 070 AbacusHL7
        LostConnection = ClosedByHost,
        // 077 LiteDM
        CLOSED = ClosedByHost,
        FAIL = IoError,
        TIMEOUT = Timeout,
        // 082 Shimadzu
        ResourceClosed = ClosedByHost,
    }
}
