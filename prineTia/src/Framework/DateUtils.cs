using System;

namespace prineTia.Framework
{
    public struct AgeInfo
    {
        public int Years      { get; set; }
        public int Months     { get; set; } 
        public int Days       { get; set; }
        public int TotalMonths { get; set; }
        public int TotalDays  { get; set; }
    }

    public class eDateFormats
    {
        public const string YMD = "yyyy/MM/dd";
        public const string DMY = "dd/MM/yyyy";
        public const string MDY = "MM/dd/yyyy";
        public const string YDM = "yyyy/dd/MM";
        public const string DB  = "yyyy-MM-dd";
    }

    public class eTimeFormats
    {
        public const string Military          = "HH:mm:ss";
        public const string MilitaryNoSeconds = "HH:mm";
        public const string Standard          = "hh:mm:ss tt";
        public const string StandardNoSeconds = "hh:mm tt";
    }

    public class DeltaRangeInfo
    {
        public Decimal? Value { get; set; }
        public string Modifier { get; set; }
    }

    /// <summary>
    /// Date error definitions.
    /// </summary>
    /// <remarks>
    /// This is used to communicate the reason why a date could not be converted.
    /// </remarks>
    public class DateError
    {
        public static eDateError Error;

        /// <summary>
        /// Set the date conversion error.
        /// </summary>
        /// <param name="error_"></param>
        public static void SetDateError(eDateError error_)
        {
            Error = error_;
        }

        /// <summary>
        /// Get the error for a date conversion error.
        /// </summary>
        /// <returns></returns>
        public static string GetLastDateError()
        {
            switch (Error)
            {
                case eDateError.Empty:       return "You must enter a date";
                case eDateError.Future:      return "A future Date is not allowed";
                case eDateError.TooOld:      return "Date is older than 120 years";
                case eDateError.BadDate:     return "Invalid Date Format";
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Time error definitions.
    /// </summary>
    /// <remarks>
    /// This is used to communicate the reason why a time could not be converted.
    /// </remarks>
    public class TimeError
    {
        public static eTimeError Error;

        public static void SetTimeError(eTimeError error_)
        {
            Error = error_;
        }

        public static string GetLastTimeError()
        {
            switch (Error)
            {
                case eTimeError.Empty:       return "Empty Time is not allowed";
                case eTimeError.BadTime:     return "Invalid Time Format";
            }

            return string.Empty;
        }
    }
}
