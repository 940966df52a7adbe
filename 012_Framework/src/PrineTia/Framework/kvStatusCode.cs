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

        // 003 Excell22
        qkScComplete = Complete,
        qkScError = Error,
        // 007 Obvelio
        DOWNLOAD_SUCCESS = Complete,
        NEGATIVE_ACK = Error,
        // 010 BioRadD10
        NOT_SUPPORTED = Failure,
        // 013 Pentra60
        OK = Complete,
        E_FAIL = Error,
        // 015 DSX
        kStatus_OperationCompleted = Complete,
        kStatus_OperationInvalid = Error,
        // 019 Architect
        eAUSendComplete = Complete,
        eFail = Error,
        // 030 Liasys330
        StatusCode_Pass = Complete,
        StatusCode_Fail = Error,
        // 037 SysmexXP
        TransmitError = Failure,
        // 040 DCAVantage
        ORDER_REJECTED = Failure,
        // 043 AsIsASTM
        SC_CANCELLED = 60,
    }
}
