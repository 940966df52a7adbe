/*
 * Parses strings into DateTime values with exact patterns taken from a DateTimeFormatInfo, and
 * turns short age and delta strings with unit suffixes into numbers. The date and time parsers
 * report failure through the shared DateError and TimeError state rather than by exception,
 * resetting it at entry. A caller therefore reads GetLastDateError or GetLastTimeError right after
 * the call; on failure the returned value is the default DateTime.
 */
using System;
using System.Text.RegularExpressions;
using System.Globalization;

namespace prineTia.Framework
{
    public static class stringExtensions
    {
        /// <summary>
        /// Converts the string to a date time using the given format
        /// </summary>
        public static DateTime ToDateTime(this string datetime_, DateTimeFormatInfo formatInfo_)
        {
            CultureInfo provider = new CultureInfo("en-US");
            DateError.SetDateError(eDateError.None);
            TimeError.SetTimeError(eTimeError.None);
            string fullFormat = formatInfo_.ShortDatePattern + formatInfo_.ShortTimePattern;

            DateTime result;
            // The input must be the short date pattern, one space, then the short time pattern,
            // read with the invariant culture; a failure marks both the date and the time error.
            if (!DateTime.TryParseExact(datetime_, formatInfo_.ShortDatePattern + " " + formatInfo_.ShortTimePattern, System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            {
                DateError.SetDateError(eDateError.BadDate);
                TimeError.SetTimeError(eTimeError.BadTime);
            }

            return result;
        }

        /// <summary>
        /// Converts the string to a date using the given format
        /// </summary>
        public static DateTime ToDate(this string date_, DateTimeFormatInfo formatInfo_)
        {
            // Only the date error is reset here, so a time error left by an earlier call still
            // stands.
            DateError.SetDateError(eDateError.None);
            CultureInfo provider = new CultureInfo("en-US");

            DateTime result;
            if (!DateTime.TryParseExact(date_, formatInfo_.ShortDatePattern, provider, DateTimeStyles.None, out result))
            {
                DateError.SetDateError(eDateError.BadDate);
            }

            return result;
        }
        /// <summary>
        /// Converts the string to a date time based on the provided format
        /// </summary>
        public static DateTime ToTime(this string time_, DateTimeFormatInfo formatInfo_)
        {
            CultureInfo provider = new CultureInfo("en-US");
            TimeError.SetTimeError(eTimeError.None);

            DateTime result;
            if (!DateTime.TryParseExact(time_, formatInfo_.ShortTimePattern, provider, DateTimeStyles.None, out result))
                TimeError.SetTimeError(eTimeError.BadTime);

            return result;
        }
        public static int? FromAge(this string age_, bool fAsHours = true)
        {
            if (string.IsNullOrWhiteSpace(age_))
                return null;
            // Stripping letters gives the number and stripping digits and dots gives the unit, so
            // "2y" gives 2 and "y", returning 2 × 8760 = 17520; "1.5Y" fails integer parsing and
            // returns 0.
            string digits = Regex.Replace(age_, "[A-Za-z]+", "");
            string modifier = Regex.Replace(age_, "[0-9.]+", "");
            int intAge;
            Int32.TryParse(digits, out intAge);

            if (intAge == 0)
                return intAge;

            if (!fAsHours)
                return intAge;

            switch (modifier.ToUpper())
            {
                case "Y":
                    return intAge * 8760;
                case "M":
                    return intAge * 730;
                case "D":
                    return intAge * 24;
                case "H":
                case "":
                    return intAge;
                // An unknown unit such as "W" yields null, while a zero amount already returned 0
                // before the unit was checked.
                default:
                    return null;
            }
        }
        public static DeltaRangeInfo FromDeltaRange(this string delta_)
        {
            DeltaRangeInfo result;
            decimal value;
            string digits = Regex.Replace(delta_, "[A-Za-z%]+", "");
            if (decimal.TryParse(digits, out value))
                result = new DeltaRangeInfo{Value = value};
            else
                result = new DeltaRangeInfo { Value = null };
            // Only digits and dots are removed, so a sign stays with the unit: "-5%" gives Value
            // -5 and Modifier "-%"; text with no parsable number leaves Value null.
            string modifier = Regex.Replace(delta_, "[0-9.]+", "");
            result.Modifier = modifier;
            return result;
        }
    }
    
}
