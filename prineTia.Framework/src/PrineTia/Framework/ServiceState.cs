/*
 * Values 1 to 7 follow the Windows service state numbers, so a queried state can be cast directly.
 * Values -1 and 0 are outside that range.
 */
namespace prineTia.Framework
{
    public enum ServiceState
    {
        Unknown = -1, // The state cannot be (has not been) retrieved.
        NotFound = 0, // The service is not known on the host server.
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }
}
