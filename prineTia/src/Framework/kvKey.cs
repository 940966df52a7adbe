/*
 * Byte-backed key names for fields, covering ids, device data, document formats, contact, email
 * and order fields, and server ids.
 */
namespace prineTia.Framework
{
    /// <summary>
    /// Numbered by declaration order from None at 0 to xEventServer at 48, so keys keep their
    /// numbers only while new members are appended at the end.
    /// </summary>
    public enum kvKey : byte
    {
        None,
        MessageUID,
        EngineUID,
        DataServerUID,
        xLabUID,

        DeviceUID,
        DeviceName,
        /// <summary>
        /// A member of kvKey, distinct from the kvDeviceType enum with the same name; the two are
        /// separate types.
        /// </summary>
        DeviceType,
        Text,
        Pdf,

        Dicom,
        Bmp,
        Jpg,
        Tiff,
        Reqresponse,

        KeyValueSet,
        ReqID,
        DeviceDesc,
        HeartBeat,
        Status,

        HomePhone,
        WorkPhone,
        StatusCode,
        WantAck,
        RefMessageUID,

        ASTM,
        /// <summary>
        /// HL7 and Hl7StringStorage are separate members, 26 and 27, differing in more than letter
        /// case.
        /// </summary>
        HL7,
        Hl7StringStorage,
        RpcServerUID,
        xEmrUID,

        Email,
        EmailFromAddress,
        EmailToAddress,
        EmailCcAddress,
        EmailBody,

        EmailSubject,
        EmailAttachmentName,
        Password,
        OrderCode,
        OrderName,

        OrderContainer,
        OrderInstructions,
        xPortalUID,
        xPortalDsUID,
        WebPortalUID,

        xQueryServerUID,
        xMicro,
        xSyncServer,
        xEventServer,

        // 074 DataServer
        eModule = EngineUID,
        eDevice = DeviceUID,
        // 004 Qualigen
        Translator = EngineUID,
        AstmBlob = ASTM,
        Contact = xEventServer + 1,
        // 021 LabPakResultsIn
        Module = DeviceUID,
        HL7StringStorage = Hl7StringStorage,
        Engine = EngineUID,
        TDServer = DataServerUID,
        // 016 ShimadzuCSV
        kvModuleUid = DeviceUID,
        kvRootEngine = EngineUID,
        kvBinaryStreamWireMessage = ASTM,
        // 024 CD1800
        MODULE_UID = DeviceUID,
        ENGINE_UID = EngineUID,
        DEVICE_UID = DeviceUID,
        ASTM_PACKET = ASTM,
        // 032 MiniCap
        UID_TYPE_MODULE = DeviceUID,
        UID_TYPE_APPLICATION = 140,
        RESULTS_NATIVE = ASTM,
        // 034 SelectUrine
        Device = DeviceUID,
        QuaritoUnit = DeviceUID,
        DM_xAstm1381 = ASTM,
        // 035 McUrine120
        eEntityType_Engine = EngineUID,
        eEntityType_DataServer = DataServerUID,
        eDataInterchangeFormat_xAstmStorage = ASTM,
        // 036 Abacus (and ENGINE_UID)
        ANALYZER_DEVICE_UID = DeviceUID,
        ASTM_BLOB = ASTM,
        // 038 Emerald (and Device)
        ResourceUid = 141,
        Astm1381_Frame = ASTM,
        // 050 API3000
        GUID__APPLICATION = UID_TYPE_APPLICATION,
        GUID__CONNECTION = ResourceUid,
        WBSENDER__RESULTS = ASTM,

        // 003 Excell22
        qkCiEngine = EngineUID,
        qkUnknown = None,
        qkASTM_1381_00 = ASTM,
        // 007 Obvelio
        MESSAGE_PROCESSOR = EngineUID,
        MESSAGE_ROUTER = DataServerUID,
        MESSAGE_TYPE_ASTM = ASTM,
        // 010 BioRadD10
        QUARITO_UID = EngineUID,
        DATASERVER_UID = DataServerUID,
        ASTM5_STORAGE = ASTM,
        // 013 Pentra60
        UID_MODULE = DeviceUID,
        UID_ALL_TRANSLATORS = 60,
        XCD_BLOB_RAW_DATA = ASTM,
        // 015 DSX
        ENGINE = EngineUID,
        DATASERVER = DataServerUID,
        // 019 Architect
        eEntityUid = EngineUID,
        eWorkstationUid = DataServerUID,
        eAstmStorage = ASTM,
        // 023 GenericASTM
        ASTM_1381_01 = ASTM,
        HL7_2511 = HL7,
        // 030 Liasys330
        KeyType_Engine = EngineUID,
        KeyType_All = UID_ALL_TRANSLATORS,
        KeyType_Astm1381_Storage = ASTM,
        // 037 SysmexXP
        SrcExternal = EngineUID,
        DstUnspec = None,
        XmlStorage = ASTM,
        // 040 DCAVantage (and Device)
        DataServer = DataServerUID,
        NamedObjectAstm = ASTM,
        // 005 BS200
        Task = DataServerUID,
        ResultsMessage_xASTM = ASTM,
        // 018 AllScriptsOrders
        kvKeyEngineUid = EngineUID,
        kvKeyPharmacyUid = DataServerUID,
        kvKeyBlobHL7Packet = HL7,
        // 059 CLC720
        kvKeyAppUid = EngineUID,
        kvKeyBroadcastChannel = DataServerUID,
        kvKeyBlobStructASTM = ASTM,
        // 070 AbacusHL7
        kvEngine = EngineUID,
        kvData = DataServerUID,
        kvDiskBlob = ASTM,
        // 077 LiteDM
        module = EngineUID,
        root = DataServerUID,
        @byte = ASTM,
        // 081 PracticeFusionOrders
        SEND_TO_MODULE_UID = EngineUID,
        SEND_TO_ALL_PARENTS = DataServerUID,
        BLOB_HL7 = HL7,
        // 082 Shimadzu
        K_MODULE = EngineUID,
        K_QUARITO = DataServerUID,
        D_BLOB_TYPE_ASTM_STORAGE_RESULTS_V1_0_0 = ASTM,
        // 044 Abaxis
        KEY_GUID_MODULE = EngineUID,
        KEY_GUID_USER = 80,
        KEY_BLOB_TYPE_ASTM = ASTM,
        // 045 Pentra400
        KeyEngineUid = EngineUID,
        KeyDeviceUid = DeviceUID,
        KeyAll = ASTM,
        // 047 Panther
        mc_engine = EngineUID,
        mc_NoneSpecified = None,
        xm_astm_blob = ASTM,
        // 048 Vitros250
        xModule = EngineUID,
        prineTia = EngineUID,
        xAstm = ASTM,
        // 052 Act2Diff
        UidModule = DeviceUID,
        UidEngine = EngineUID,
        UidDevice = DeviceUID,
        WireResults = ASTM,
        // 053 Pictus
        HOST_ID = EngineUID,
        BROADCAST_ID = 81,
        BT_ASTM = ASTM,
        // 058 Liaison
        Callback = 82,
        AstmStorage = ASTM,
        // 060 Liasys450
        WireMessage = 83,
        AstmDataServerBlob = ASTM,
        // 071 AccessII (eXlatorEntityType.Router)
        Router = 84,
        AstmTextPkt = ASTM,
        // 080 Pictus400 (and MODULE_UID)
        // 084 SysmexXS
        ENTITY_MODULE_UID = EngineUID,
        ENTITY_SYSTEM = EngineUID,
        ASTM_1381_OBJECT = ASTM,
        // 046 Vidas30
        SWITCH_MODULE_UID = EngineUID,
        HOST_SESSION_UID = DataServerUID,
        X_ASTR_STRUCT = ASTM,
        // 051 Urisys1100
        EngineUid = EngineUID,
        ServerApp = DataServerUID,
        // 062 Medonic
        QuaritoModuleUid = DeviceUID,
        QuaritoUid = DataServerUID,
        kvMessageDataType_xAstm = ASTM,
        // 072 AU400
        AllModules = DataServerUID,
        ASTM_Storage = ASTM,
        // 073 CX5
        Key_xModuleUid = EngineUID,
        Key_prineTiaUid = DataServerUID,
        QuaritoLrrCommLibType_AstmStorage = ASTM,
        // 075 Envoy500
        kvkEngineUid = EngineUID,
        kvkClusterUid = DataServerUID,
        kvkASTM_Event = ASTM,
        // 083 StatusPlus
        QuaritoDataServer = DataServerUID,
        QuaritoResults = ASTM,
    }
}
