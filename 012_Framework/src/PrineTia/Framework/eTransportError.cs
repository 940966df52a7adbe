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
        CONNECTION_CLOSED = IoError,
        // 075 Envoy500
        ConnectFailure = Timeout,
        ShutDown = IoError,
    }
}
