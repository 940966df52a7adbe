/*
 * Holds byte-sized keys naming entries in a key-value message; numbers are explicit and must stay
 * stable.
 */
namespace prineTia.Framework
{
    public enum kvKey : byte
    {
        None    = 0,
        MessageUID    = 1,
        EngineUID     = 2,
        DataServerUID = 3,
        xLabUID       = 4,
        DeviceUID     = 5,
        DeviceName    = 6,
        DeviceType    = 7,
        /// <summary>
        /// Keys 8 to 13 name content payloads: text, PDF, DICOM and three image types.
        /// </summary>
        Text       = 8,
        Pdf       = 9,
        Dicom     = 10,
        Bmp       = 11,
        Jpg       = 12,
        Tiff      = 13,
        Reqresponse= 14,
        KeyValueSet   = 15,
        ReqID         = 16,
        DeviceDesc    = 17,
        HeartBeat     = 18,
        /// <summary>
        /// Status and StatusCode are distinct keys, 19 and 22, though both carry a kvStatusCode
        /// value.
        /// </summary>
        Status        = 19, // kvStatusCode
        HomePhone     = 20,
        WorkPhone     = 21,
        StatusCode    = 22, // kvStatusCode
        WantAck       = 23,
        RefMessageUID = 24,
        ASTM          = 25,
        HL7           = 26,
        Hl7StringStorage = 27,
        RpcServerUID  = 28,
        xEmrUID       = 29,
        /// <summary>
        /// Keys 30 to 36 together describe one email: addresses, subject, body and attachment name.
        /// </summary>
        Email         = 30,
        EmailFromAddress = 31,
        EmailToAddress = 32,
        EmailCcAddress = 33,
        EmailBody     = 34,
        EmailSubject  = 35,
        EmailAttachmentName = 36,
        Password = 37,
        OrderCode     = 38,
        OrderName     = 39,
        OrderContainer   = 40,
        OrderInstructions = 41,
        xPortalUID    = 42,
        xPortalDsUID  = 43,
        WebPortalUID  = 44,
        xQueryServerUID = 45,
        xMicro        = 46,
        /// <summary>
        /// The highest key is 47, leaving room up to the byte limit of 255.
        /// </summary>
        xSyncServer   = 47,
    }
}
