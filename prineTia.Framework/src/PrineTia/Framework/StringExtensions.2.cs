/*
 * Small string helpers for parsing and cleaning text: cutting a string to a length, parsing a
 * decimal that yields null instead of failing, taking the text between two markers, and filtering
 * characters down to printable ASCII. The three shorter SanitizeString overloads only fill in
 * defaults (punctuation allowed, '?' as the replacement) and forward to the four-argument
 * overload, which does all the work.
 */
using System;
using System.Linq;
using System.Text;


namespace prineTia.Framework
{
    public static class StringExtensions
    {
        /// <summary>
        /// Null and "" come back unchanged; otherwise the result is the first maxLength characters,
        /// so "ABCDEF" with maxLength 4 gives "ABCD", and a string no longer than maxLength comes
        /// back as the same instance.
        /// </summary>
        public static string Trunicate(this string value_, int maxLength)
        {
            if (string.IsNullOrEmpty(value_)) return value_;
            return value_.Length <= maxLength ? value_ : value_.Substring(0, maxLength);
        }
        /// <summary>
        /// Null if Empty
        /// </summary>
        /// <param name="value_"></param>
        /// <returns></returns>
        public static decimal? ToDecimal(this string value_)
        {
            // Null, empty and whitespace-only input all give null without trying to parse.
            if (string.IsNullOrWhiteSpace(value_)) return null;
            decimal c;
            // TryParse uses the current culture's number format; text it cannot parse gives null
            // rather than an exception.
            return decimal.TryParse(value_, out c) ? c : (decimal?)null;
        }

        /// <summary>
        /// Between
        /// </summary>
        /// <returns></returns>
        public static string Between(this string s, string start_, string end_ = "")
        {
            // The start marker is found at its first occurrence and the end marker at its last, so
            // for "a[b]c]" with "[" and "]" Start is 1, End is 5, and the result is "b]c".
            var Start = s.IndexOf(start_);
            var End = end_.Length == 0 ? -1 : s.LastIndexOf(end_);

            // A missing start marker gives "", not null.
            if (Start == -1)
            {
                return "";
            }
            else
            {
                var StartTag = Start + start_.Length;
                // With no end marker given, or one that is not found, everything after the start
                // marker is returned.
                if (End == -1)
                {
                    return s.Substring(StartTag);
                }
                else
                {
                    // An end marker that lies inside or before the start marker gives "" instead
                    // of a negative length.
                    return StartTag < End ? s.Substring(StartTag, End - StartTag) : "";
                }
            }
        }



        public static string SanitizeString(string s)
        {
            return SanitizeString(s, true, '?');
        }

        public static string SanitizeString(this string s, char cReplace)
        {
            return SanitizeString(s, true, cReplace);
        }

        public static string SanitizeString(this string s, bool fAllowPuncuation)
        {
            return SanitizeString(s, fAllowPuncuation, '?');
        }

        public static string SanitizeString(this string s, bool fAllowPuncuation, char cReplace)
        {
            // The builder is sized for the input, since the output is never longer than it.
            var data = new StringBuilder(s.Length);

            // The order of the checks matters: characters above 126 (any non-ASCII) become
            // cReplace, control characters below space (tab, CR, LF included) are dropped, a comma
            // is dropped only when fAllowPuncuation is false, and '"' is always dropped. For
            // example, "a,\"é\x01" with false and '?' gives "a?".
            foreach (char c in s)
            {
                // Anything outside 32 - 126 range is not standard
                //      We allow  <= 126 since ~ is a valid character
                // Converted non-standard characters to cReplace
                // Deleted all control characters < 32
                // Embedded Comma deleted unless punctuation is allowed
                // Embedded quote ('"') deleted

                if (c > 126)
                    data.Append(cReplace);
                else if (c < ' ')
                    continue;
                else if (c == ',' && !fAllowPuncuation)
                    continue;
                else if (c == '"')
                    continue;
                else
                    data.Append(c);
            }

            return data.ToString();
        }

    }
}
