/*
 * Parses compact date-time strings of digits with an optional fraction and UTC offset into
 * DateTimeOffset, and formats such values in local time with an empty result for the default
 * value.
 */
using System;
using System.Linq;
using System.Globalization;

namespace prineTia.Framework
{
    public static class DateTimeOffsetExtensions
    {
        // 'dto' stands for 'DateTimeOffset'
        public static void ParseInternal(string sDateTime_, out DateTimeOffset dto_)
        {
            bool hasMilliseconds = false;
            bool includesTime = true;
            bool hasSeconds = false;
            bool hasTimezone = false;
            var format = "yyyyMMdd";
            var provider = new CultureInfo("en-US");
            const DateTimeStyles styles = DateTimeStyles.None;

            // Digits before the first '+' or '-' choose the format: 8 means date only, more than
            // 12 adds HHmmss, other lengths add HHmm. For 202401151230+0100 the count is 12,
            // giving yyyyMMddHHmm plus zzz.
            int dateTimeLength = sDateTime_.IndexOfAny(new[] { '+', '-' });
            if (dateTimeLength < 0) dateTimeLength = sDateTime_.Length;
            if (dateTimeLength == 8) includesTime = false;
            if (dateTimeLength > 12) hasSeconds = true;
            if (sDateTime_.Contains('.')) hasMilliseconds = true;
            if (sDateTime_.Contains('+')) hasTimezone = true;
            if (sDateTime_.Contains('-')) hasTimezone = true;

            if (includesTime)
                format += hasSeconds ? "HHmmss" : "HHmm";
            if (hasMilliseconds)
                format += ".FFFF";
            if (hasTimezone)
                format += "zzz";

            // The result is not checked; on failure TryParseExact leaves dto_ at
            // default(DateTimeOffset), which toLocalHL7 turns into an empty string.
            DateTimeOffset.TryParseExact(sDateTime_, format, provider, styles, out dto_);
        }

        //Use this function mainly for HL7 (normal function will not properly convert to the local time zone)
        public static String toLocalHL7(this DateTimeOffset dateTimeOffset_, string format_)
        {
            dateTimeOffset_.LocalDateTime.ToString(format_);
            if (dateTimeOffset_ == default(DateTimeOffset))
                return String.Empty;
            else
                return dateTimeOffset_.LocalDateTime.ToString(format_);
        }
    }
}
