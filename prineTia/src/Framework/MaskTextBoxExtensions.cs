using System;
using System.Windows.Forms;
using System.Globalization;

namespace prineTia.Framework
{
    public static class MaskTextBoxExtensions
    {
        static DateTime datetime;
        /// <summary>
        /// strips the mask off the the masked text box and returns the value
        /// </summary>
        public static String NoMask(this MaskedTextBox mtb)
        {
            //change the text mask to exclude the prompt literals , get the value and then change it back
            mtb.TextMaskFormat = MaskFormat.ExcludePromptAndLiterals;
            string value = mtb.Text;
            mtb.TextMaskFormat = MaskFormat.IncludePromptAndLiterals;
            return value;
        }
        /// <summary>
        /// Validates the masked text box as a current time in the selected format
        /// </summary>
        public static bool IsValidTime(this MaskedTextBox mtb, DateTimeFormatInfo formatInfo_, bool fAllowEmpty = false)
        {
            //change the text mask to exclude the prompt literals , get the value and then change it back
            mtb.TextMaskFormat = MaskFormat.ExcludePromptAndLiterals;
            string value = mtb.Text;
            mtb.TextMaskFormat = MaskFormat.IncludePromptAndLiterals;

            if (fAllowEmpty && String.IsNullOrWhiteSpace(value))//allow empty
                return true;

            if (!fAllowEmpty && String.IsNullOrWhiteSpace(value))
            {
                TimeError.SetTimeError(eTimeError.Empty);
                return false;
            }
            
            datetime = mtb.ToTime(formatInfo_);
            if (string.IsNullOrEmpty(TimeError.GetLastTimeError()))
                return true;

            return false;
        }
        /// <summary>
        /// Validates the masked text box with the given date format and checks that the entered age does not exceed the specified old age
        /// </summary>
        public static bool IsValidDate(this MaskedTextBox mtb, DateTimeFormatInfo formatInfo_, int maxYears, bool fAllowFuture, bool fAllowEmpty = false)
        {
            //change the text mask to exclude the prompt literals , get the value and then change it back
            mtb.TextMaskFormat = MaskFormat.ExcludePromptAndLiterals;
            string value = mtb.Text;
            mtb.TextMaskFormat = MaskFormat.IncludePromptAndLiterals;

            DateError.SetDateError(eDateError.None);

            if (fAllowEmpty && String.IsNullOrWhiteSpace(value))
                return true;

            if (!fAllowEmpty && String.IsNullOrWhiteSpace(value))
            {
                DateError.SetDateError(eDateError.Empty);
                return false;
            }

            datetime = mtb.Text.ToDate(formatInfo_);
            if (string.IsNullOrEmpty(DateError.GetLastDateError()))
            {
                bool isFuture = DateTime.Compare(datetime.Date, DateTime.Now.Date) > 0;

                if (!fAllowFuture && isFuture)
                {
                    DateError.SetDateError(eDateError.Future);
                    return false;
                }
                else if (isFuture)
                    return true;


                AgeInfo age = datetime.ToAge();
                if (age.Years > maxYears)
                {
                    DateError.SetDateError(eDateError.TooOld);
                    return false;
                }
                return true;
            }

            return false;

        }
        /// <summary>
        /// Validates the masked text box with the given date time format and checks that the date entered does not exceed the specified old age
        /// </summary>
        public static bool IsValidDateTime(this MaskedTextBox mtb, DateTimeFormatInfo formatInfo_, int maxYears, bool fAllowFuture, bool fAllowEmpty = false)
        {

            //change the text mask to exclude the prompt literals , get the value and then change it back
            mtb.TextMaskFormat = MaskFormat.ExcludePromptAndLiterals;
            string value = mtb.Text;
            mtb.TextMaskFormat = MaskFormat.IncludePromptAndLiterals;

            DateError.SetDateError(eDateError.None);

            if (fAllowEmpty && String.IsNullOrWhiteSpace(value))
                return true;

            if (!fAllowEmpty && String.IsNullOrWhiteSpace(value))
            {
                DateError.SetDateError(eDateError.Empty);
                return false;
            }

            datetime = mtb.ToDateTime(formatInfo_);

            //if there were date and time related errors, return
            if (string.IsNullOrEmpty(DateError.GetLastDateError()) &&
                string.IsNullOrEmpty(TimeError.GetLastTimeError()))
            {

                bool isFuture = DateTime.Compare(datetime, DateTime.Now) > 0;

                if (!fAllowFuture && isFuture)
                {
                    DateError.SetDateError(eDateError.Future);
                    return false;
                }
                else if (isFuture)
                    return true;

                AgeInfo age = datetime.ToAge();
                if (maxYears > 0 && age.Years > maxYears)
                {
                    DateError.SetDateError(eDateError.TooOld);
                    return false;
                }
                return true;
            }

            return false;

        }
        /// <summary>
        /// Converts the contents of the masked text box to a date time for use in an external target
        /// </summary>
        public static DateTime ToDateTime(this MaskedTextBox mtb, DateTimeFormatInfo formatInfo_)
        {
            return mtb.Text.ToDateTime(formatInfo_);
        }
        /// <summary>
        /// Converts the contents of the masked text box to a database date time
        /// </summary>
        public static DateTime ToDbDateTime(this MaskedTextBox mtb)
        {
            DateTimeFormatInfo defaultFormatInfo = new DateTimeFormatInfo();
            defaultFormatInfo.ShortDatePattern = "yyyy-MM-dd";
            defaultFormatInfo.ShortTimePattern = "HH:mm:ss";
            return mtb.Text.ToDateTime(defaultFormatInfo);
        }
        /// <summary>
        /// Converts the contents of the masked text box to a date
        /// </summary>
        public static DateTime ToDate(this MaskedTextBox mtb, DateTimeFormatInfo formatInfo_)
        {
            return mtb.Text.ToDate(formatInfo_);
        }
        /// <summary>
        /// Converts the contents of the masked text box to a time
        /// </summary>
        public static DateTime ToTime(this MaskedTextBox mtb, DateTimeFormatInfo formatInfo_)
        {
            return mtb.Text.ToTime(formatInfo_);
        }

    }
}
