/*
 * Tracks a log entry's delivery: None, Pending, Sent, then OK or Error.
 */
namespace prineTia.Framework
{
    public enum LogStatus
    {
        None,
        Pending,
        Sent,
        OK,
        Error
    }
}
