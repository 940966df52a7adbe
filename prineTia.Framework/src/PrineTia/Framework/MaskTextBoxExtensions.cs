/*
 * Extension methods for MaskedTextBox that read its text with or without mask characters, parse it
 * as a date, time or date-time, and check it against emptiness, future and age rules. Each
 * validator strips prompts and literals only to test for emptiness, then parses the full masked
 * text through string extension methods. It judges validity by whether DateError or TimeError
 * holds a message afterward. The parsed value lands in the shared static field datetime, so each
 * call overwrites the value left by the previous one.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace prineTia.Framework
{
    public static class MaskTextBoxExtensions
    {
        /// <summary>
        /// Last value parsed by any validator, shared across all boxes and calls rather than kept
        /// per control.
        /// </summary>
        static DateTime datetime;

        /// <summary>
        /// Returns the text with prompt and literal characters removed, e.g. a 12:30 mask yields
        /// 1230. The box is left in IncludePromptAndLiterals mode whatever mode it had before.
        /// </summary>
        public static string NoMask(this MaskedTextBox mtb)
        {
            mtb.TextMaskFormat = MaskFormat.ExcludePromptAndLiterals;

            string str = mtb.Text;

            mtb.TextMaskFormat = MaskFormat.IncludePromptAndLiterals;

            return str;
        }

        /// <summary>
        /// Empty text passes only when fAllowEmpty is set; otherwise the Empty time error is
        /// recorded. Validity rests solely on whether TimeError reports a message after ToTime
        /// runs.
        /// </summary>
        public static bool IsValidTime(this MaskedTextBox mtb, DateTimeFormatInfo formatInfo_, bool fAllowEmpty = false)
        {
            mtb.TextMaskFormat = MaskFormat.ExcludePromptAndLiterals;

            string str = mtb.Text;

            mtb.TextMaskFormat = MaskFormat.IncludePromptAndLiterals;

            if (fAllowEmpty && string.IsNullOrWhiteSpace(str))
                return true;
            else if (!fAllowEmpty && string.IsNullOrWhiteSpace(str))
            {
                TimeError.SetTimeError(eTimeError.Empty);
                return false;
            }

            // Text is read again here in IncludePromptAndLiterals mode, so the parser sees the
            // literals, unlike the emptiness test above.
            datetime = mtb.ToTime(formatInfo_);

            if (string.IsNullOrEmpty(TimeError.GetLastTimeError()))
                return true;
            else
                return false;
        }

        public static bool IsValidDate(this MaskedTextBox mtb, DateTimeFormatInfo formatInfo_, int maxYears, bool fAllowFuture, bool fAllowEmpty = false)
        {
            mtb.TextMaskFormat = MaskFormat.ExcludePromptAndLiterals;

            string str = mtb.Text;

            mtb.TextMaskFormat = MaskFormat.IncludePromptAndLiterals;

            // Clears any earlier date error so the check after parsing reflects only this call.
            DateError.SetDateError(eDateError.None);

            if (fAllowEmpty && string.IsNullOrWhiteSpace(str))
                return true;
            else if (!fAllowEmpty && string.IsNullOrWhiteSpace(str))
            {
                DateError.SetDateError(eDateError.Empty);
                return false;
            }

            datetime = mtb.Text.ToDate(formatInfo_);

            if (string.IsNullOrEmpty(DateError.GetLastDateError()))
            {
                // Compares calendar dates only, so a value later today does not count as future.
                bool _bInFuture = (DateTime.Compare(datetime.Date, DateTime.Now.Date) > 0);

                if (!fAllowFuture && _bInFuture)
                {
                    DateError.SetDateError(eDateError.Future);

                    return false;
                }
                else if (_bInFuture)
                    return true;

                // Future dates have returned already, so age is computed only for today or
                // earlier. There is no guard on maxYears here, so maxYears 0 rejects any date at
                // least one year old.
                AgeInfo age = datetime.ToAge();

                if (age.Years > maxYears)
                {
                    DateError.SetDateError(eDateError.TooOld);
                    return false;
                }
                else
                    return true;
            }
            else
                return false;
        }

        public static bool IsValidDateTime(this MaskedTextBox mtb, DateTimeFormatInfo formatInfo_, int maxYears, bool fAllowFuture, bool fAllowEmpty = false)
        {
            mtb.TextMaskFormat = MaskFormat.ExcludePromptAndLiterals;

            string str = mtb.Text;

            mtb.TextMaskFormat = MaskFormat.IncludePromptAndLiterals;

            DateError.SetDateError(eDateError.None);

            if (fAllowEmpty && string.IsNullOrWhiteSpace(str))
                return true;
            else if (!fAllowEmpty && string.IsNullOrWhiteSpace(str))
            {
                DateError.SetDateError(eDateError.Empty);
                return false;
            }

            datetime = mtb.Text.ToDateTime(formatInfo_);

            // Both the date and the time error messages must be empty for the parse to count as
            // valid.
            if (string.IsNullOrEmpty(DateError.GetLastDateError()) && string.IsNullOrEmpty(TimeError.GetLastTimeError()))
            {
                // Compares full timestamps, so a value even one minute ahead of now counts as
                // future.
                bool _bInFuture = (DateTime.Compare(datetime, DateTime.Now) > 0);

                if (!fAllowFuture && _bInFuture)
                {
                    DateError.SetDateError(eDateError.Future);
                    return false;
                }
                else if (_bInFuture)
                    return true;
                else
                {
                    AgeInfo _patientAge = datetime.ToAge();

                    // A maxYears of zero or less turns the age limit off; e.g. maxYears 120 with
                    // an age of 121 records TooOld.
                    if (maxYears > 0 && _patientAge.Years > maxYears)
                    {
                        DateError.SetDateError(eDateError.TooOld);
                        return false;
                    }
                    else
                        return true;
                }
            }
            else
                return false;
        }

        public static DateTime ToDateTime(this MaskedTextBox mtb, DateTimeFormatInfo formatInfo_)
        {
            return mtb.Text.ToDateTime(formatInfo_);
        }

        /// <summary>
        /// Parses with a fixed format built from the DB date pattern and the Military time pattern,
        /// ignoring any caller culture.
        /// </summary>
        public static DateTime ToDbDateTime(this MaskedTextBox mtb)
        {
            DateTimeFormatInfo _format = new DateTimeFormatInfo();
            _format.ShortDatePattern = eDateFormats.DB;
            _format.ShortTimePattern = eTimeFormats.Military;

            return mtb.Text.ToDateTime(_format);
        }

        public static DateTime ToDate(this MaskedTextBox mtb, DateTimeFormatInfo formatInfo_)
        {
            return mtb.Text.ToDate(formatInfo_);
        }

        public static DateTime ToTime(this MaskedTextBox mtb, DateTimeFormatInfo formatInfo_)
        {
            return mtb.Text.ToTime(formatInfo_);
        }
    }
}
