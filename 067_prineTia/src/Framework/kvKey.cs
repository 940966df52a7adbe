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
    }
}
