/*
 * Byte-backed status codes, None through Retry at 11; IDiskQueueEntry stores one as DQE_Status.
 */
namespace prineTia.Framework
{
    public enum kvStatusCode : byte
    {
        None,
        Status,
        Success,
        Error,
        Failure,

        Warning,
        Info,
        Processing,
        New,
        Ignore,

        Complete,
        Retry
    }
}
