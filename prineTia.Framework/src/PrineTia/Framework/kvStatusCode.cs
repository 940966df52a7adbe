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
        // 013 Pentra60 (and OK, below)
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
        // 041 LabelPrinter
        LOG1_STATUS_SUCCESS = Success,
        LOG1_STATUS_ERROR = Error,
        // 046 Vidas30
        // 072 AU400
        ObservationCompletedSuccessfully = Complete,
        ObservationDiscarded = Ignore,
        // 073 CX5
        ACK_OK = Success,
        ACK_CRITICAL = Error,
        // 075 Envoy500
        kvscCommandComplete = Complete,
        kvscTranslatorMessageError = Error,
    }
}
