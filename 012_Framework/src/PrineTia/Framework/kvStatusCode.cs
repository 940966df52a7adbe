/*
 * Holds byte-sized status codes with explicit values 0 to 11; IDiskQueueEntry uses them for an
 * entry's status.
 */
namespace prineTia.Framework
{
    public enum kvStatusCode : byte
    {
        None     = 0,
        Status   = 1,
        Success  = 2,
        Error    = 3,
        Failure  = 4,
        Warning  = 5,
        Info     = 6,
        Processing = 7,
        New      = 8,
        Ignore   = 9,
        Complete = 10,
        Retry    = 11,

        // 074 DataServer
        eSuccess = Success,
        // 056 ClientTunnel
        kv_SERVER_WANTTUNNEL = 12,
        // 005 BS200
        Done = Complete,
        Fail = Failure,
        // 057 PracticeFusionResults
        e2Success = Success,
        e3Failed = Failure,
        // 059 CLC720
        kvScSuccessful = Success,
        // 077 LiteDM
        complete = Complete,
        fail = Failure,
        // 082 Shimadzu
        OK = Success,
        E_COMMAND_REJECTED = Error,
    }
}
