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
        // 080 Pictus400
        MODULE_UID = EngineUID,
        ENGINE_UID = EngineUID,
        // 084 SysmexXS
        ENTITY_MODULE_UID = EngineUID,
        ENTITY_SYSTEM = EngineUID,
        ASTM_1381_OBJECT = ASTM,
    }
}
