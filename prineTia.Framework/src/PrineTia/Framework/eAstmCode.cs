/*
 * Holds the fixed text codes written into and read from ASTM and HL7 message fields, grouped one
 * static class per field. Every member is a const string, except ePhysicianOrder's integers and
 * the eHL7State enum. The values are compiled into every caller, so changing one needs callers
 * rebuilt. Fields are compared as whole strings: several codes are prefixes of others. Many ASTM
 * and HL7 classes repeat the same letter sets, so a value parsed under one protocol matches the
 * other's constant where the letters agree.
 */
namespace prineTia.Framework
{
    /// <summary>
    /// HL7 acknowledgment codes. AA, AE and AR report on the application's handling of the message;
    /// CA is the commit-level accept.
    /// </summary>
    public static class eAcknowledgementCode
    {
        public const string ApplicationAccept   = "AA";
        public const string ApplicationError    = "AE";
        public const string ApplicationReject   = "AR";
        public const string ApplicationAcceptCA = "CA";
    }

    /// <summary>
    /// Abnormal-flag values for a result. LL and HH begin with L and H, so match the whole field; a
    /// first-letter test would read a panic low as a plain low.
    /// </summary>
    public static class eAstmResultAbnormal
    {
        public const string BelowLow            = "L";
        public const string AboveHigh           = "H";
        public const string BelowPanic          = "LL";
        public const string AbovePanic          = "HH";
        public const string BelowAbsoluteLow    = "<";
        public const string AboveAbsoluteHigh   = ">";
        public const string Normal              = "N";
        public const string Abnormal            = "A";
        public const string SignificantChangeUp = "U";
        public const string SignificantChangeDown = "D";
        public const string Better              = "B";
        public const string Worse               = "W";
    }

    /// <summary>
    /// Result status letters. eAstmQueryStatusCode reuses some letters under other names: X is
    /// OrderCancelled here and RequestCancelled there.
    /// </summary>
    public static class eAstmResultStatus
    {
        public const string Correction          = "C";
        public const string PreliminaryResults  = "P";
        public const string FinalResults        = "F";
        public const string OrderCancelled      = "X";
        public const string OrderPending        = "I";
        public const string PartialResults      = "S";
        public const string MIC_Level           = "M";
        public const string Retransmit          = "R";
        public const string NewOrEditedOnly     = "N";
        public const string ResponseToQuery     = "Q";
        public const string OperatorVerified    = "V";
        public const string ValidityWarning     = "W";
    }
    /// <summary>
    /// Status codes for a request. Compared with eAstmResultStatus, this set adds A, O and D and
    /// drops Q, V and W.
    /// </summary>
    public static class eAstmQueryStatusCode
    {
        public const string Correction          = "C"; 
        public const string PreliminaryResults  = "P"; 
        public const string FinalResults        = "F"; 
        public const string RequestCancelled    = "X"; 
        public const string ResultsPending      = "I"; 
        public const string PartialResults      = "S"; 
        public const string MIC_Level           = "M";
        public const string Retransmit          = "R"; 
        public const string CancelLastRequest   = "A"; 
        public const string NewOrEditedOnly     = "N"; 
        public const string OrdersAndDemographicsOnly = "O"; 
        public const string DemographicsOnly    = "D"; 
    }

    /// <summary>
    /// Single-letter action codes that tell the receiver what to do with an order, such as C to
    /// cancel, A to add or Q to treat it as a QC test.
    /// </summary>
    public static class eAstmActionCode
    {
        public const string Cancel              = "C"; 
        public const string Add                 = "A"; 
        public const string New                 = "N"; 
        public const string Pending             = "P"; 
        public const string Reserved            = "L"; 
        public const string InProgress          = "X"; 
        public const string TreatAsQCTest       = "Q"; 
    }

    /// <summary>
    /// Who wrote a comment. The values are identical to eHL7CommentSource.
    /// </summary>
    public static class eAstmCommentSource
    {
        public const string Practice            = "P";
        public const string ComputerSystem      = "L";
        public const string Instrument          = "I";
    }

    /// <summary>
    /// What kind of text a comment holds. The values are identical to eHL7CommentType.
    /// </summary>
    public static class eAstmCommentType
    {
        public const string GenericText         = "G";
        public const string TestName            = "T";
        public const string Positive            = "P";
        public const string Negative            = "N";
        public const string InstrumentFlags     = "I";
    }

    /// <summary>
    /// Two-digit strings: 00 is a patient, 01 to 09 replicates, 10 to 12 controls, 13 to 17
    /// background and calibration. Keep them as strings: int.Parse("05") gives 5, and "5" would
    /// match nothing here.
    /// </summary>
    public static class eAstmPatientType
    {
        public const string Patient             = "00";
        public const string Replicate1          = "01";
        public const string Replicate2          = "02";
        public const string Replicate3          = "03";
        public const string Replicate4          = "04";
        public const string Replicate5          = "05";
        public const string Replicate6          = "06";
        public const string Replicate7          = "07";
        public const string Replicate8          = "08";
        public const string Replicate9          = "09";
        public const string LowControl          = "10";
        public const string NormalControl       = "11";
        public const string HighControl         = "12";
        public const string Background          = "13";
        public const string ElectricalBackground = "14";
        public const string Calibrator          = "15";
        public const string GainAdjustment      = "16";
        public const string AutoCalibration     = "17";
    }

    /// <summary>
    /// Single-letter priority codes, from S for STAT to P for pre-op.
    /// </summary>
    public static class eAstmPriority
    {
        public const string STAT                = "S";
        public const string ASAP                = "A";
        public const string Routine             = "R";
        public const string Callback            = "C";
        public const string Preop               = "P";
    }

    /// <summary>
    /// Processing modes. eHL7ProcessingId has the same letters except Q.
    /// </summary>
    public static class eAstmProcessingId
    {
        public const string Production          = "P";
        public const string Training            = "T";
        public const string Debugging           = "D";
        public const string QualityControl      = "Q";
    }

    public static class eAstmRecordType
    {
        public const string Order               = "O";
        public const string Correction          = "C";
        public const string PreliminaryResults  = "P";
        public const string FinalResults        = "F";
        public const string OrderCancelled      = "X";
        public const string OrderPending        = "I";
        public const string NoSuchOrder         = "Y";
        public const string NoSuchPatient       = "Z";
        public const string ResponseToQuery     = "Q";
    }

    /// <summary>
    /// Sex codes, the same three letters as eHL7Sex.
    /// </summary>
    public static class eAstmSex
    {
        public const string Unknown             = "U";
        public const string Male                = "M";
        public const string Female              = "F";
    }

    /// <summary>
    /// Three-letter specimen codes. A received value outside this list can be mapped to Other.
    /// </summary>
    public static class eAstmSpecimenType
    {
        public const string Blood               = "BLD"; // Whole blood
        public const string Serum               = "SRM";
        public const string SonovialFluid       = "CSF";
        public const string Urine               = "URN";
        public const string Plasma              = "PLA";
        public const string AminoFluid          = "AMN";
        public const string OralFluid           = "ORL";
        public const string SuperNate           = "SUP";
        public const string Other               = "OTH";
    }

    /// <summary>
    /// Termination codes for the end of a transmission. The values are identical to
    /// eHL7TerminationCode.
    /// </summary>
    public static class eAstmTerminationCode
    {
        public const string Normal              = "N";
        public const string TransmitterAbort    = "T";
        public const string ReceiverAbort       = "R";
        public const string UnknownError        = "E";
        public const string ErrorInLastReq      = "Q";
        public const string NoInfoForLastReq    = "I";
        public const string LastReqProcessed    = "F";
    }

    /// <summary>
    /// Same letters as eAstmCommentSource, kept separate for HL7 code paths.
    /// </summary>
    public static class eHL7CommentSource
    {
        public const string Practice            = "P";
        public const string ComputerSystem      = "L";
        public const string Instrument          = "I";
    }

    /// <summary>
    /// Same letters as eAstmCommentType, kept separate for HL7 code paths.
    /// </summary>
    public static class eHL7CommentType
    {
        public const string GenericText         = "G";
        public const string TestName            = "T";
        public const string Positive            = "P";
        public const string Negative            = "N";
        public const string InstrumentFlags     = "I";
    }

    /// <summary>
    /// HL7 acknowledgment-type codes: AL always asks for an acknowledgment, NE never, ER only on
    /// error or reject, SU only on success.
    /// </summary>
    public static class eHL7AcknowledgementType
    {
        public const string Always              = "AL";
        public const string Never               = "NE";
        public const string ErrorRejectOnly     = "ER";
        public const string SuccessfullCompletionOnly = "SU";
    }

    /// <summary>
    /// ABN choices, kept as digit strings 1 to 4 rather than integers.
    /// </summary>
    public static class eHL7Abn
    {
        public const string SubjectToMedicalNecessity   = "1";
        public const string InformedBillPatient         = "2";
        public const string InformedBillInsurance       = "3";
        public const string NoAbn                       = "4";
    }

    /// <summary>
    /// Marital status letters. Separated is A, not S, because S is already Single.
    /// </summary>
    public static class eHL7MaritalStatus
    {
        public const string Unknown     = "U";
        public const string Separated   = "A";
        public const string Divorced    = "D";
        public const string Married     = "M";
        public const string Single      = "S";
        public const string Widowed     = "W";
    }

    /// <summary>
    /// Patient class letters. Obstetrics is B, because O is taken by OutPatient.
    /// </summary>
    public static class eHL7PatientClass
    {
        public const string Emergency   = "E";
        public const string InPatient   = "I";
        public const string OutPatient  = "O";
        public const string PreAdmit    = "P";
        public const string RecurringPatient  = "R";
        public const string Obstetrics  = "B";
        public const string NotApplicable = "N";
        public const string Unknown      = "U";
    }

    public static class eHL7ProcessingId
    {
        public const string Production          = "P";
        public const string Training            = "T";
        public const string Debugging           = "D";
    }

    /// <summary>
    /// Race codes of two or three letters. NAA starts with NA, so a prefix match would confuse
    /// NativeAmerican with NonAfricanAmerican; compare whole values.
    /// </summary>
    public static class eHL7Race
    {
        public const string AfricianAmerician   = "AA";
        public const string Asian               = "AS";
        public const string Caucasion           = "CA";
        public const string NativeAmerican      = "NA";
        public const string NonAfricanAmerican  = "NAA";
        public const string PacificIslander     = "PI";
        public const string Unspecified         = "U";
        public const string Hispanic            = "H";
        public const string Other               = "O";
    }

    /// <summary>
    /// The same flag set as eAstmResultAbnormal, including the two-character LL and HH.
    /// </summary>
    public static class eHL7ResultAbnormal
    {
        public const string BelowLow            = "L";
        public const string AboveHigh           = "H";
        public const string BelowPanic          = "LL";
        public const string AbovePanic          = "HH";
        public const string BelowAbsoluteLow    = "<";
        public const string AboveAbsoluteHigh   = ">";
        public const string Normal              = "N";
        public const string Abnormal            = "A";
        public const string SignificantChangeUp = "U";
        public const string SignificantChangeDown = "D";
        public const string Better              = "B";
        public const string Worse               = "W";
    }

    /// <summary>
    /// HL7 result status letters. O (OrderReceived) is present here but not in the ASTM set.
    /// </summary>
    public static class eHL7ResultStatus
    {
        public const string OrderReceived       = "O";
        public const string Correction          = "C";
        public const string PreliminaryResults  = "P";
        public const string FinalResults        = "F";
        public const string OrderCancelled      = "X";
        public const string OrderPending        = "I";
        public const string PartialResults      = "S";
        public const string MIC_Level           = "M";
        public const string Retransmit          = "R";
        public const string NewOrEditedOnly     = "N";
        public const string ResponseToQuery     = "Q";
        public const string OperatorVerified    = "V";
        public const string ValidityWarning     = "W";
        public const string ResultsNotVerified  = "R";
    }

    /// <summary>
    /// Same three letters as eAstmSex.
    /// </summary>
    public static class eHL7Sex
    {
        public const string Unknown             = "U";
        public const string Male                = "M";
        public const string Female              = "F";
    }

    /// <summary>
    /// Same set as eAstmTerminationCode.
    /// </summary>
    public static class eHL7TerminationCode
    {
        public const string Normal              = "N";
        public const string TransmitterAbort    = "T";
        public const string ReceiverAbort       = "R";
        public const string UnknownError        = "E";
        public const string ErrorInLastReq      = "Q";
        public const string NoInfoForLastReq    = "I";
        public const string LastReqProcessed    = "F";
    }

    /// <summary>
    /// Two-letter value-type codes that tell a reader how to parse an observation value: number,
    /// short string, text, embedded data or coded entry.
    /// </summary>
    public static class eHL7ValueType
    {
        public const string Numeric             = "NM";
        public const string String              = "ST";
        public const string Text                = "TX";
        public const string Embedded            = "ED";
        public const string CodedEntry          = "CE";
    }
        
    /// <summary>
    /// Uppercase observation names. BODY WEIGHT contains a space, so trimming or splitting on
    /// spaces breaks the match.
    /// </summary>
    public static class eHeightWeight
    {
        public const string Height              = "HEIGHT";
        public const string Weight              = "BODY WEIGHT";
    }

    /// <summary>
    /// Zero-based integers, unlike the string codes around them, for ranking physician roles from
    /// attending (0) to admitting (3).
    /// </summary>
    public static class ePhysicianOrder
    {
        public const int Attending              = 0;
        public const int Referring              = 1;
        public const int Consulting             = 2;
        public const int Admitting              = 3;
    }

    /// <summary>
    /// Single-letter formats a query reply can use: display, record or tabular.
    /// </summary>
    public static class eQRDFormatCodes
    {
        public const string DisplayFormat       = "D";
        public const string RecordFormat        = "R";
        public const string TabularFormat       = "T";
        public const string ApplicationAcceptCA = "CA";
    }

    /// <summary>
    /// Units that limit a query reply's size. Each code is two letters.
    /// </summary>
    public static class eQRDLimitedRequest
    {
        public const string Characters          = "CH";
        public const string Lines               = "LI";
        public const string Pages               = "PG";
        public const string Records             = "RD"; //HL7 spec
        public const string Local               = "ZO"; //Non-HL7 compliant
    }

    public static class eQRDPriority
    {
        public const string Deferred            = "D";
        public const string Immediate           = "I";
    }

    /// <summary>
    /// Whether the reply comes before (B) or later (L).
    /// </summary>
    public static class eQRDResponseType
    {
        public const string Before              = "B";
        public const string Later               = "L";
    }

    /// <summary>
    /// How much a query reply returns, from status only (S) to full results (T).
    /// </summary>
    public static class eQRDResultLevel
    {
        public const string OrderPlusStatus     = "O";
        public const string ResultsNoBulkTests  = "R";
        public const string StatusOnly          = "S";
        public const string FullResults          = "T";
    }

    /// <summary>
    /// Which date a query range applies to. Some codes exist only in one HL7 version, so choose by
    /// the version the link speaks. SCHED is five letters, the others three.
    /// </summary>
    public static class eQRFWhichDtQualifier
    { 
        public const string Any                 = "ANY"; // any time.  Used with 2.4 spec only. 
        public const string Collection          = "COL"; // specimen or sample collection. 
        public const string Order               = "ORD"; // order scheduling.  Used with 2.4 spec only. 
        public const string Received            = "RCT"; // specimen or sample received.  2.4 spec only.
        public const string Reported            = "RPT"; //  results were reported.  2.4 spec only.
        public const string Scheduled           = "SCHED"; // order scheduling.  2.3.1 spec only. 
    }

    /// <summary>
    /// Which result statuses a query asks for. As with the date qualifier, some codes are valid
    /// only in one HL7 version.
    /// </summary>
    public static class eQRFWhichStatus
    {
        public const string Any                 = "ANY"; // all results.  Used with 2.4 spec only. 
        public const string Current             = "CFN"; // all current corrected or final results. 2.3.1 spec only. 
        public const string Corrected           = "COR"; // corrected results. 
        public const string Final               = "FIN"; // final results. 
        public const string Preliminary         = "PRE"; // preliminary results. Used with 2.4 spec only. 
        public const string Report              = "REP"; // complete results. 2.3.1 spec only. 
    }

    /// <summary>
    /// Order status codes. Only A is one letter; the others are two.
    /// </summary>
    public static class eOrderStatus
    {
        public const string SomeResults         = "A"; // Some, but not all, results available 
        public const string OrderCanceled       = "CA"; // Order was canceled 
        public const string OrderCompleted      = "CM"; // Order is completed 
        public const string OrderDiscontinued   = "DC"; // Order has been discontinued 
        public const string OrderNotFound       = "ER"; // Error, order not found 
        public const string OrderOnHold         = "HD"; // Order is on hold 
        public const string OrderInProcess      = "IP"; // In process, unspecified 
        public const string OrderReplaged       = "RP"; // Order has been replaced 
        public const string OrderScheduled      = "SC"; // Is scheduled 
        public const string OrderPendingReview  = "PR"; // Pending physician review
        public const string OrderReviewed       = "RV"; // Physician review complete
    }

    /// <summary>
    /// Which records a query selects. 1ST begins with a digit, so a letters-only check would reject
    /// it.
    /// </summary>
    public static class qQRFSelectionQualifier
    {
        public const string First               = "1ST";
        public const string All                 = "ALL";
        public const string Last                = "LST";
        public const string Reverse             = "REV";
    }

    /// <summary>
    /// A real enum, unlike the string classes above. None (0) is the default of an unset field; the
    /// numbers run up to Complete (3).
    /// </summary>
    public enum eHL7State
    {
        None                   = 0,
        Idle                   = 1,
        Receiving              = 2,
        Complete               = 3
    }
}
