/*
 * Error codes a transport can report; None is zero, so default(eTransportError) is None.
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
        ClosedByHost
    }
}
