/*
 * Command codes for requests and instrument traffic, from compendium and result requests to report
 * output.
 */
namespace prineTia.Framework
{
    /// <summary>
    /// Byte-backed, so None through ReportOutput take values 0 to 12, and an unchecked cast of an
    /// int above 255 keeps only its low byte.
    /// </summary>
    public enum kvCommandCode : byte
    {
        None,
        CompendiumRequest,
        ResultRequest,
        LicenseStatusRequest,
        FileRequest,

        AccessionBlockRequest,
        PersistentUpdate,
        StatOrder,
        Order,
        InstrumentStatus,

        InstrumentDownload,
        InstrumentUpload,
        ReportOutput
    }
}
