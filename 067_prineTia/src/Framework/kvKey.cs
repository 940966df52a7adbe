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
        // 046 Vidas30
        SWITCH_MODULE_UID = EngineUID,
        HOST_SESSION_UID = DataServerUID,
        X_ASTR_STRUCT = ASTM,
        // 051 Urisys1100
        AstmStorage = ASTM,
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
