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
        // 047 Panther
        mc_received_rejection = Error,
        mc_sndme_completed = Complete,
        // 052 Act2Diff
        eInvalid = Error,
        // 053 Pictus
        SC_OK    = Success,
        SC_FAIL  = Failure,
        SC_EXPORTING = Processing,
        // 058 Liaison
        IsSuccess = Success,
        IsAlarm  = Error,
        // 060 Liasys450, 071 AccessII
        SUCCESS  = Success,
        FAILED   = Failure,
        FAIL     = Failure,
        // 080 Pictus400
        DONE     = Complete,
        ERROR    = Error,
        // 084 SysmexXS
        Completed_Successfully = Success,
        Completed_Unsuccessfully = Failure,
    }
}
