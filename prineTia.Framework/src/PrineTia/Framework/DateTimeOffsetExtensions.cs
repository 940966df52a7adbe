/*
 * Turns compact HL7-style timestamps into DateTimeOffset values by building an exact parse pattern
 * from the string's length and whether it holds '.', '+' or '-'. It also renders such values as
 * local-time text. A value that failed to parse stays at the default, which toLocalHL7 turns into
 * an empty string.
 */
using System;
using System.Linq;
using System.Globalization;

namespace prineTia.Framework
{
    public static class DateTimeOffsetExtensions
    {
        public static void ParseInternal(string sDateTime_, out DateTimeOffset dto_)
        {
            bool fHasDecSeconds = false,
                fHasSeconds = true,
                fFoundTimePart = false,
                fHasOffset = false;

            CultureInfo _currentCulture = new CultureInfo("en-US");

            int coreLength = sDateTime_.IndexOfAny(new[] { '.', '+', '-' });
            if (coreLength < 0) coreLength = sDateTime_.Length;

            // An 8-character value before any '.' or offset is date only, so the pattern stays at yyyyMMdd.
            if (coreLength == 8)
            {
                fHasSeconds = false;
            }

            if (coreLength > 12)
            {
                fFoundTimePart = true;
            }

            if (sDateTime_.Contains('.'))
            {
                fHasDecSeconds = true;
            }

            if (sDateTime_.Contains('+'))
            {
                fHasOffset = true;
            }

            // A '-' anywhere in the string is read as a negative offset, so it also adds zzz.
            if (sDateTime_.Contains('-'))
            {
                fHasOffset = true;
            }


            string pattern = "yyyyMMdd";
            if (fHasSeconds)
            {
                // More than 12 characters before any '.' or offset means seconds are present: a 14-character value gets
                // HHmmss, while a 12-character one gets HHmm.
                if (fFoundTimePart) pattern += "HHmmss";
                else pattern += "HHmm";
            }
            if (fHasDecSeconds)
            {
                pattern += ".ffff";
            }
            if (fHasOffset)
            {
                pattern += "zzz";
            }

            // The return value is ignored; on failure dto_ holds default(DateTimeOffset), the
            // value toLocalHL7 prints as empty.
            DateTimeOffset.TryParseExact(sDateTime_, pattern, _currentCulture, DateTimeStyles.None, out dto_);
        }

        public static string toLocalHL7(this DateTimeOffset dateTimeOffset_, string format_)
        {
            var retVal = dateTimeOffset_.LocalDateTime.ToString(format_);

            if (dateTimeOffset_ == new DateTimeOffset()) return string.Empty;
            else return dateTimeOffset_.LocalDateTime.ToString(format_);
        }
    }
}
