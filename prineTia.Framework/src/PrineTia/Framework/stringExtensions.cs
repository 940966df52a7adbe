/*
 * Extension methods that parse date and time strings against a DateTimeFormatInfo's short
 * patterns, reporting failure through the shared DateError and TimeError flags instead of
 * throwing. Each parse method clears its flag before parsing and sets it only on failure, so
 * callers read the flags right after the call. FromAge turns a number-plus-unit age code into
 * hours. FromDeltaRange separates a delta rule into its numeric value and its operator text.
 */
using System;
using System.Data.SqlClient;
using System.Globalization;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace prineTia.Framework
{
    public static class stringExtensions
    {
        /// <summary>
        /// Converts a string to a DateTime using the supplied formatting message
        /// </summary>
        /// <param name="datetime_">String containing a datetime representation</param>
        /// <param name="formatInfo_">DateTimeFormatInfo containing the format to use in the parsing</param>
        /// <returns>Date time component of the datetime object</returns>
        public static DateTime ToDateTime(this string datetime_, DateTimeFormatInfo formatInfo_)
        {
            CultureInfo _currentCulture = new CultureInfo("en-US");

            // Both flags are cleared first so that a failure from an earlier call is not left
            // behind.
            DateError.SetDateError(eDateError.None);
            TimeError.SetTimeError(eTimeError.None);
            string dtp = formatInfo_.ShortDatePattern + formatInfo_.ShortTimePattern;

            DateTime dt;
            // The text must be the short date, one space, then the short time, parsed with the
            // invariant culture. On failure dt is DateTime.MinValue and both flags are set, since
            // the parse cannot tell which half was bad.
            if (!DateTime.TryParseExact(datetime_, formatInfo_.ShortDatePattern + " " + formatInfo_.ShortTimePattern, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            {
                DateError.SetDateError(eDateError.BadDate);
                TimeError.SetTimeError(eTimeError.BadTime);
            }

            return dt;
        }

        /// <summary>
        /// Converts a string to a DateTime using the supplied formatting message
        /// </summary>
        /// <param name="date_">String containing a date representation</param>
        /// <param name="formatInfo_">DateTimeFormatInfo containing the format to use in the parsing</param>
        /// <returns>Date component of the DateTime object</returns>
        public static DateTime ToDate(this string date_, DateTimeFormatInfo formatInfo_)
        {
            DateError.SetDateError(eDateError.None);

            CultureInfo _currentCulture = new CultureInfo("en-US");
            DateTime dt;
            // On failure the returned value is DateTime.MinValue, so callers must check the date
            // flag rather than the result.
            if (!DateTime.TryParseExact(date_, formatInfo_.ShortDatePattern, _currentCulture, DateTimeStyles.None, out dt)) DateError.SetDateError(eDateError.BadDate);

            return dt;
        }

        /// <summary>
        /// Converts a string to a DateTime using the supplied formatting message
        /// </summary>
        /// <param name="time_">String containing a time representation</param>
        /// <param name="formatInfo_">DateTimeFormatInfo containing the format to use in the parsing</param>
        /// <returns>Time component of the datetime object</returns>
        public static DateTime ToTime(this string time_, DateTimeFormatInfo formatInfo_)
        {
            CultureInfo _currentCulture = new CultureInfo("en-US");

            TimeError.SetTimeError(eTimeError.None);

            DateTime dt;
            // Only the short time pattern is matched, so callers use the time of day of the
            // result; on failure the time flag is set and DateTime.MinValue is returned.
            if (!DateTime.TryParseExact(time_, formatInfo_.ShortTimePattern, _currentCulture, DateTimeStyles.None, out dt))
            {
                TimeError.SetTimeError(eTimeError.BadTime);
            }

            return dt;
        }

        /// <summary>
        /// Converts an input in the form Xxx where X can be one or more characters, digits,
        /// numbers and 'x' can be one or more digits, into a number of hours,
        /// using fixed multipliers for years, months and days.
        /// 
        /// examples: "10y" = 10 years = 87600 hours
        ///           "24d" = 24 days   = 576 hours
        ///           "3m"  = 3 months  = 2190 hours
        ///           "1h"  = 1 hour    = 1 hour
        ///           "2"   = 2 hours   = 2 hours
        /// </summary>
        /// <param name="age_">input value as detailed above</param>
        /// <returns>age in hours</returns>
        public static int? FromAge(this string age_, bool fAsHours = true)
        {
            if (string.IsNullOrWhiteSpace(age_)) return null;

            // Stripping letters leaves the number, and stripping digits and dots leaves the unit:
            // "24d" gives "24" and "d", so the result is 24 * 24 = 576 hours.
            string sAge = System.Text.RegularExpressions.Regex.Replace(age_, @"[A-Za-z]+", "");
            string sUnits = System.Text.RegularExpressions.Regex.Replace(age_, @"[0-9.]+", "");

            int age;
            // The parse result is not checked: text such as "1.5d" fails int parsing, leaves age
            // at 0 and so returns 0, not null.
            int.TryParse(sAge, out age);

            if (age == 0) return age;

            // With fAsHours false the bare number is returned and the unit is ignored, so "3m"
            // gives 3.
            if (!fAsHours) return age;

            // Matching is case-insensitive. Any unit outside Y, M, D and H falls to the default
            // and returns null, including combined units such as "yd" from "1y2d".
            switch (sUnits.ToUpper())
            {
                case "Y":
                    return age * 8760;
                case "M":
                    // A month counts as 730 hours, one twelfth of the 8760-hour year.
                    return age * 730;
                case "D":
                    return age * 24;
                case "H":
                case "":
                    return age;
                default:
                    return null;
            }
        }


        /// <summary>
        /// Interprets a string and extracts the value and % values.  Used in conjunction with the interpretive
        /// table DELTAS.
        /// 
        /// x%  will set the DeltaRangeInfo.Value as a percentage of the reference value
        /// x%> will set the DeltaRangeInfo.Value as a percentage of the reference value and the DeltaRangeInfo.Modifier
        ///     to a greater than symbol, thus indicating all values greater than the calculation are valid.
        /// ></>=/<=/</= as DeltaRangeInfo.Value as the value, with DeltaRangeInfo.Modifier as the operator used.
        /// </summary>
        /// <param name="delta_">Input string</param>
        /// <returns>DeltaRangeInfo containing DeltaRangeInfo.Value and DeltaRangeInfo.Modifier</returns>
        public static DeltaRangeInfo FromDeltaRange(this string delta_)
        {
            DeltaRangeInfo retVal = new DeltaRangeInfo();

            //extract value, then modifier
            string sValue = System.Text.RegularExpressions.Regex.Replace(delta_, @"[A-Za-z%<>=]+", "");

            // Removing letters, %, <, > and = leaves the number: "10%>" gives "10" and Value 10,
            // while text that leaves nothing parsable sets Value to null.
            decimal val;
            if (decimal.TryParse(sValue, out val)) retVal.Value = val;
            else retVal.Value = null;

            // The modifier is everything except digits and dots, so "10%>" yields "%>" and "<=5"
            // yields "<="; a minus sign or letters would also end up here.
            string sModifier = System.Text.RegularExpressions.Regex.Replace(delta_, @"[0-9.]+", "");
            retVal.Modifier = sModifier;

            return retVal;
        }
    }
}
