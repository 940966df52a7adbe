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
        // 016 ShimadzuCSV
        kvDataTranslator = Translator,
        // 024 CD1800
        ENGINE_PLUGIN  = Translator,
        // 032 MiniCap
        DEV_INSTRUMENT = Instrument,
        // 035 McUrine120
        QUARITO        = Translator,
        // 036 Abacus
        HEMATOLOGY     = Instrument,
        // 038 Emerald
        ANALYZER       = Instrument,
        // 050 API3000
        DT_DATA_TRANSLATOR = Translator,

        // 003 Excell22
        qDtTranslator = Translator,
        // 007 Obvelio
        RESULTS = InBoundResults,
        // 010 BioRadD10
        TRANSLATOR_QUARITO_DEVICE = Translator,
        // 013 Pentra60
        DEVICE_INSTRUMENT = Instrument,
        // 015 DSX
        DSx = Instrument,
        // 023 GenericASTM
        NONE = None,
        // 030 Liasys330
        DeviceType_Analyzer = Instrument,
        // 037 SysmexXP
        ASTM = Instrument,
        // 040 DCAVantage
        LabAnalyzer = Instrument,
        // 043 AsIsASTM
        DEVTYPE_ANALYZER = Instrument,
        // 008 JalroLio
        CLIENT = HostResults,
        // 017 BelbeTia
        Medical = HostOrders,
        // 020 BrameVia
        Lis = HostResults,
        // 025 GEResults
        IAI = HostResults,
        // 027 DocAssistOrders
        quaritoExtLis = HostOrders,
        // 028 ElreRio
        TRANSLATOR = Translator,
        // 033 GEOrders
        vMergeOrders = HostOrders,
        // 039 MyChartResults
        TradingPartner = HostResults,
        // 042 GreenwayResultsOut
        Application = HostResults,
        // 054 DocAssistResults
        WorkList = HostResults,
        // 078 BrivoRix
        HL7_TRANSLATOR = Translator,
        // 079 MyChartOrders
        UNIT = HostOrders,
        // 005 BS200
        Analyzer = Instrument,
        // 018 AllScriptsOrders
        kvDeviceTypeHIS = HostOrders,
        // 057 PracticeFusionResults
        eHS = HostResults,
        // 059 CLC720
        DeviceIA = Instrument,
        // 070 AbacusHL7
        dtTranslator = Translator,
        // 077 LiteDM
        translator = Translator,
        // 081 PracticeFusionOrders
        DEVICE_UI = HostOrders,
        // 082 Shimadzu
        INPUT_OUTPUT = Instrument,
        // 044 Abaxis
        DEV_QUARITO    = Translator,
        // 045 Pentra400
        // 047 Panther
        // 048 Vitros250
        BloodChemAnalyzer = Instrument,
        // 053 Pictus
        DT_ANNALYTIC   = Instrument,
        // 071 AccessII
        INSTRUMENT     = Instrument,
        // 080 Pictus400
        // 084 SysmexXS
        // 046 Vidas30
        SMART = Instrument,
        // 051 Urisys1100
        OverWatchCats = Instrument,
        // 062 Medonic
        CellCounter = Instrument,
        // 073 CX5
        // 075 Envoy500
        kvdtAnalyzer = Instrument,
    }
}
