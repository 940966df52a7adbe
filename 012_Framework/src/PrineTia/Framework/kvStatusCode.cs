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
        // 041 LabelPrinter
        LOG1_STATUS_SUCCESS = Success,
        LOG1_STATUS_ERROR = Error,
        // 046 Vidas30
        OK = Success,
        ERROR = Error,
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
