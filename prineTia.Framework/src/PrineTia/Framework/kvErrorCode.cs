/*
 * Holds byte-sized error codes; None (0) means no error.
 */
namespace prineTia.Framework
{
    public enum kvErrorCode : byte
    {
        None         = 0,
        OffLine      = 1,
        /// <summary>
        /// OnLine (2) is a state value, not a failure, though it sits in this error set.
        /// </summary>
        OnLine       = 2,
        NoPaper      = 3,
        NoAnswer     = 4,
        Busy         = 5,
        NoDialTone   = 6,
        BadData      = 7,
        BadMessage   = 8,
        BadDevice    = 9,
        Exception    = 10,
        FaxSpecific  = 11,
        WebLicenseExpired = 12,
        WebNoSuchClient = 13,
        FileNotFound = 14,

        // 067 FaxManJrProxy
        Success      = None,
        // 032 MiniCap
        NE           = None,
        // 037 SysmexXP
        NoError = None,
        // 043 AsIsASTM
        ERRORNONE = None,
        // 057 PracticeFusionResults
        eSuccess = None,
        // 059 CLC720
        kvEcNONE = None,
        // 058 Liaison
        // 071 AccessII, 080 Pictus400
        NONE         = None,
        // 041 LabelPrinter
        // 046 Vidas30
        UNCLASSIFIED_ERROR = 160,
    }
}
