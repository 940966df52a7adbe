/*
 * Date and time helpers: fixed format strings, shared holders for the last date or time validation
 * error with their messages, and DateTime extensions that compute an age breakdown, render it as
 * ASTM text, format UTC values in local time and do month arithmetic. ToAge does the calendar
 * work, and ToAstm builds on it with the current clock. DateError and TimeError each keep one
 * static value, so the message read back is whatever any caller set last.
 */
using System;
using System.Globalization;

namespace prineTia.Framework
{
    public class eDateFormats
    {
        public const string YMD = "yyyy/MM/dd";
        public const string DMY = "dd/MM/yyyy";
        public const string MDY = "MM/dd/yyyy";
        public const string YDM = "yyyy/dd/MM";
        public const string DB = "yyyy-MM-dd";
    }

    public class eTimeFormats
    {
        public const string Military = "HH:mm:ss";
        public const string MilitaryNoSeconds = "HH:mm";
        public const string Standard = "hh:mm:ss tt";
        public const string StandardNoSeconds = "hh:mm tt";
    }

    public class DeltaRangeInfo
    {
        public decimal? Value { get; set; }
        public string Modifier { get; set; }
    }


    public class DateError {

        public static eDateError Error;

        public static void SetDateError(eDateError error_)
        {
            Error = error_;
        }

        /// <summary>
        /// Any value without a case, including one never set, gives an empty string.
        /// </summary>
        public static string GetLastDateError()
        {
            switch (Error)
            {
                case eDateError.Empty:
                    return "You must enter a date";
                case eDateError.Future:
                    return "A future Date is not allowed";
                case eDateError.TooOld:
                    return "Date is older than 120 years";
                case eDateError.BadDate:
                    return "Invalid Date Format";
                default:
                    return string.Empty;
            }
        }
    }

    public class TimeError
    {
        public static eTimeError Error;

        public static void SetTimeError(eTimeError error_)
        {
            Error = error_;
        }

        /// <summary>
        /// eTimeError values other than Empty and BadTime fall through to the empty string.
        /// </summary>
        public static string GetLastTimeError()
        {
            switch (Error)
            {
                case eTimeError.Empty:
                    return "Empty Time is not allowed";
                case eTimeError.BadTime:
                    return "Invalid Time Format";
            }

            return string.Empty;
        }
    }


    public static class DateTimeExtensions
    {
        /// <summary>
        /// Returns age info in years, months, days and total months computed since birthday_ to now
        /// </summary>
        /// <param name="birthday_">birth date</param>
        /// <returns></returns>
        public static AgeInfo ToAge(this DateTime birthday_)
        {
            return ToAge(birthday_, DateTime.Now);
        }

        /// <summary>
        /// Returns age info in years, months, days and total months computed since birthday_ to customNow_
        /// </summary>
        /// <param name="birthday_">birth date</param>
        /// <returns></returns>
        public static AgeInfo ToAge(this DateTime birthday_, DateTime customNow_)
        {
            // Only the date parts are used, so time of day and Kind never change the result; no
            // UTC conversion happens despite the names.
            DateTime _birthDateUtc = birthday_.Date;
            DateTime _nowDateUtc = customNow_.Date;

            int years = _nowDateUtc.Year - _birthDateUtc.Year;
            int months = _nowDateUtc.Month - _birthDateUtc.Month;
            int days = _nowDateUtc.Day;

            // TotalDays spans the whole interval, independent of the years and months split.
            int totalDays = (_nowDateUtc - _birthDateUtc).Days;

            // Steps back one year when this year's birthday is still ahead.
            if (_birthDateUtc > _nowDateUtc.AddYears(-years))
                years--;

            // Each branch drops a month when now's day-of-month is before the birth day; days
            // still holds now's day here.
            if (_nowDateUtc.Month == _birthDateUtc.Month)
            {
                if (_nowDateUtc.Day < _birthDateUtc.Day)
                {
                    months--;
                }
            }
            else if (_nowDateUtc.Month > _birthDateUtc.Month)
            {
                if (days < _birthDateUtc.Day)
                {
                    months--;
                }
            }
            else
            {
                if (_nowDateUtc.Day < _birthDateUtc.Day)
                {
                    months--;
                }
            }

            // Wraps a negative difference into 0 to 11, e.g. -3 becomes 9.
            if (months < 0)
                months = 12 + months;

            // Any birthday after customNow_'s date ends with years below zero, so it throws here.
            if (years < 0)
                throw new Exception("Bad birthday passed to ToAge: " + birthday_.ToShortDateString());

            // The remainder after adding the whole years and months back onto the birth date.
            days = (_nowDateUtc - _birthDateUtc.AddMonths((years * 12) + months)).Days;

            return new AgeInfo()
            {
                Years = years,
                Months = months,
                Days = days,
                TotalDays = totalDays,
                TotalMonths = ((years * 12) + months)
            };
        }

        /// <summary>
        /// Uses the current clock and picks the largest non-zero unit: 23 years gives "23^Y", 0
        /// years and 9 months gives "9^M". Under a month it uses the total day count, so a same-day
        /// birthday gives "0^D". A future birthday throws from ToAge.
        /// </summary>
        public static string ToAstm(this DateTime birthday_)
        {
            AgeInfo _age = birthday_.ToAge();

            if (_age.Years > 0)
            {
                return string.Format("{0}^Y", _age.Years);
            }
            else if (_age.Months > 0)
            {
                return string.Format("{0}^M", _age.Months);
            }
            else if (_age.TotalDays > 0)
            {
                return string.Format("{0}^D", _age.TotalDays);
            }
            else
            {
                return string.Format("{0}^D", _age.TotalDays);
            }
        }

        public static DateTimeOffset ToDateTimeOffset(this DateTime dateTime_)
        {
            return new DateTimeOffset(dateTime_);
        }
        /// <summary>
        /// A value whose local date equals DateTime.MinValue's date gets zeros in place of the time
        /// instead of timeFormat_.
        /// </summary>
        public static string ToLocalDateTimeString(this DateTime dateTimeUtc_, string dateFormat_, string timeFormat_)
        {
            DateTime _local = dateTimeUtc_.ToLocalTime();

            if (dateTimeUtc_.ToLocalDateString("yyyy-MM-dd") == "0001-01-01")
                return _local.ToString(dateFormat_ + " 00:00:00");
            else
                return _local.ToString(dateFormat_ + " " + timeFormat_);
        }

        public static string ToLocalDateString(this DateTime dateTimeUtc_, string dateFormat_)
        {
            return dateTimeUtc_.ToLocalTime().ToString(dateFormat_);
        }

        /// <summary>
        /// Same MinValue rule as ToLocalDateTimeString, applied to the time alone.
        /// </summary>
        public static string ToLocalTimeString(this DateTime dateTimeUtc_, string timeFormat_)
        {
            DateTime _local = dateTimeUtc_.ToLocalTime();

            if (dateTimeUtc_.ToLocalDateString("yyyy-MM-dd") == "0001-01-01")
                return _local.ToString("00:00:00");
            else
                return _local.ToString(timeFormat_);            
        }

        /// <summary>
        /// The default value gives an empty string. Otherwise the local time is formatted and every
        /// ':' is removed, so "HH:mm:ss" yields text like "143005".
        /// </summary>
        public static string Serialize(this DateTimeOffset dateTimeOffset_, string format_)
        {
            string _str = dateTimeOffset_.LocalDateTime.ToString(format_);

            if (dateTimeOffset_ == default(DateTimeOffset))
                return string.Empty;
            else
            {
                _str = _str.Replace(":", "");
                return _str;
            }
        }

        public static string ToMySqlDateTimeString(this DateTime datetime)
        {
            return datetime.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public static string ToMySqlDateString(this DateTime datetime)
        {
            return datetime.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// formatInfo_ supplies only the pattern text; ToString(string) formats with the current
        /// culture.
        /// </summary>
        public static string ToDateTime(this DateTime datetime_, DateTimeFormatInfo formatInfo_)
        {
            return datetime_.ToString(formatInfo_.ShortDatePattern + " " + formatInfo_.ShortTimePattern);
        }

        public static string ToDate(this DateTime datetime_, DateTimeFormatInfo formatinfo_)
        {
            return datetime_.ToString(formatinfo_.ShortDatePattern);
        }

        public static string ToTime(this DateTime datetime_, DateTimeFormatInfo formatInfo_)
        {
            return datetime_.ToString(formatInfo_.ShortTimePattern);
        }

        /// <summary>
        /// Returns 0 when either value is MinValue or they are reversed. Otherwise total hours are
        /// rounded by Convert.ToInt32 to the nearest, ties to even: 90 minutes gives 2, and 150
        /// minutes also gives 2.
        /// </summary>
        public static int DiffInHours(this DateTime oldest, DateTime newest)
        {
            if (newest == DateTime.MinValue || oldest == DateTime.MinValue)
                return 0;

            if (oldest > newest)
                return 0;

            return Convert.ToInt32(newest.Subtract(oldest).TotalHours);
        }

        /// <summary>
        /// Keeps hour, minute and second, but drops milliseconds and sets Kind to Unspecified.
        /// </summary>
        public static DateTime FirstDayOfMonth(this DateTime value)
        {
            return new DateTime(value.Year, value.Month, 1, value.Hour, value.Minute, value.Second);
        }

        public static int DaysInMonth(this DateTime value)
        {
            return DateTime.DaysInMonth(value.Year, value.Month);
        }

        /// <summary>
        /// The same rule, at the month's last day, e.g. 29 for February in a leap year.
        /// </summary>
        public static DateTime LastDayOfMonth(this DateTime value)
        {
            return new DateTime(value.Year, value.Month, value.DaysInMonth(), value.Hour, value.Minute, value.Second);
        }
    }
}
