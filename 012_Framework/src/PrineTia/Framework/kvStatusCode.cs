/*
 * Holds byte-sized status codes with explicit values 0 to 11; IDiskQueueEntry uses them for an
 * entry's status.
 */
namespace prineTia.Framework
{
    // Stored by name in SQLite tables (the fax queue).
    [SQLite.StoreAsText]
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
        // 032 MiniCap
        SC_COMPLETED = Complete,
        SC_FAILED = Error,
    }
}
