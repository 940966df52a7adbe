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
    }
}
