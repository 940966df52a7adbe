/*
 * Connection states for a link; Disconnected is value 0, so an unset eLinkState field starts as
 * Disconnected.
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

        Retry
    }
}
