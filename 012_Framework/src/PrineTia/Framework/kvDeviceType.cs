/*
 * Holds byte-sized device categories with explicit values 0 to 22.
 */
namespace prineTia.Framework
{
    public enum kvDeviceType : byte
    {
        None           = 0,
        Instrument     = 1,
        LabelPrinter   = 2,
        GraphicsPrinter = 3,
        HostOrders     = 4,
        HostResults    = 5,
        HostADT        = 6,
        HostBilling    = 7,
        Fax            = 8,
        ReferenceLab   = 9,
        Passthrough    = 10,
        DebugDevice    = 11,
        DataServer     = 12,
        EmailServer    = 13,   // This is the physical email server, not an app service
        xPortalServer  = 14,
        xPortalClient  = 15,
        FileIO         = 16,
        WebPortalClient = 17,
        WebPortalServer = 18,
        /// <summary>
        /// OutBoundOrders and InBoundResults are 19 and 20 here but 37 and 38 in kvMessageType, so
        /// cast by name, not by number.
        /// </summary>
        OutBoundOrders = 19,
        InBoundResults = 20,
        MicroInstrument = 21,
        ReportPortal   = 22,

        // 049 Passthrough (and the other translators that call themselves so)
        Translator     = 23,
        // 074 DataServer
        eDataServer    = DataServer,
        // 006 ServerTunnel, 056 ClientTunnel
        eTranslator    = Translator,
        kv_SERVER      = Passthrough,
        // 021 LabPakResultsIn
        LabPakResultsIn = HostResults,
        // 046 Vidas30
        SMART = Instrument,
        // 051 Urisys1100
        OverWatchCats = Instrument,
        // 062 Medonic
        CellCounter = Instrument,
        // 073 CX5
        ANALYZER = Instrument,
        // 075 Envoy500
        kvdtAnalyzer = Instrument,
    }
}
