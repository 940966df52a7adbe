/*
 * Extension methods for ages, display strings and month boundaries. ToAge splits the span from a
 * birthday to a given now into whole years, months and leftover days on UTC dates, and ToAstm
 * turns that result into a single number with a unit letter. The local-string helpers convert a
 * UTC value to local time and print year-0001 dates with a zero time. The rest only apply fixed
 * patterns or those of a DateTimeFormatInfo.
 */
using System;

namespace prineTia.Framework
{
    public static class DateTimeExtensions
    {
        public static AgeInfo ToAge(this DateTime birthday_)
        {
            // Measures against the local clock; ToAge moves both values to UTC dates before
            // comparing.
            return birthday_.ToAge(DateTime.Now);
        }
        /// <summary>
        /// Converts the given date to age not allowing for leap days
        /// </summary>
        public static AgeInfo ToAge(this DateTime birthday_, DateTime customNow_)
        {
            DateTime utcNow, utcBirthday;
            int years, months, days, totalDays;

            // ToUniversalTime treats Local and Unspecified values as local time, and Date drops
            // the time, so a birthday at local midnight in a zone ahead of UTC counts from the
            // previous UTC day.
            utcBirthday = birthday_.ToUniversalTime().Date;
            utcNow = customNow_.ToUniversalTime().Date;

            years = utcNow.Year - utcBirthday.Year;
            months = utcNow.Month - utcBirthday.Month;
            // Advances the birthday by the whole months passed, one fewer when this month's day is
            // not yet reached, and counts the days left; AddMonths clamps to the month's end. Born
            // 2020-01-31, now 2024-03-15: 4*12+2-1 = 49 months gives 2024-02-29, and days is 15.
            days = (utcNow - utcBirthday.AddMonths((utcNow.Year - utcBirthday.Year) * 12 + utcNow.Month - utcBirthday.Month - (utcNow.Day < utcBirthday.Day ? 1 : 0))).Days;
            totalDays = (utcNow - utcBirthday).Days;

            // Takes one year off when this year's birthday is still ahead: born 2020-06-10, now
            // 2024-03-01 first gives 4, and 2024-03-01 minus 4 years is before the birthday, so 3.
            if (utcBirthday > utcNow.AddYears(-years))
                years--;

            // Whatever the month order, a day of the month not yet reached costs one month: born
            // 06-10, now 03-01 gives 3-6 = -3, then -4.
            if (utcNow.Month == utcBirthday.Month)
            {
                if (utcNow.Day < utcBirthday.Day)
                    months--;
            }
            else if (utcNow.Month > utcBirthday.Month)
            {
                if (utcNow.Day < utcBirthday.Day)
                    months--;
            }
            else
            {
                if (utcNow.Day < utcBirthday.Day)
                    months--;
            }
            // A negative month count wraps into the year already taken off above: -4 becomes 8, so
            // that example is 3 years 8 months.
            if (months < 0)
                months = 12 + months;

            // Only a birthday after now makes years negative.
            if (years < 0)
                throw new Exception("Bad birthday passed to ToAge: " + birthday_.ToShortDateString());

            // TotalMonths comes from the corrected parts: 3 years 8 months gives 44.
            return new AgeInfo
            {
                Years = years,
                Months = months,
                Days = days,
                TotalDays = totalDays,
                TotalMonths = (years * 12) + months
            };
        }
        /// <summary>
        /// Picks the largest unit that is at least one: 3 years gives 3^Y; born 2024-01-01, now
        /// 2024-03-12 gives months 2, so 2^M; under a month it gives the day count, and a birthday
        /// of today gives 0^D.
        /// </summary>
        public static string ToAstm(this DateTime birthday_)
        {
            AgeInfo ageInfo;
            ageInfo = ToAge(birthday_);
            if (ageInfo.Years > 0)
                return String.Format("{0}^Y", ageInfo.Years);
            else if (ageInfo.Months > 0)
                return String.Format("{0}^M", ageInfo.Months);
            else if (ageInfo.TotalDays > 0)
                return String.Format("{0}^D", ageInfo.TotalDays);
            else
                return String.Format("{0}^D", ageInfo.TotalDays);
        }
        public static DateTimeOffset ToDateTimeOffset(this DateTime dateTime_)
        {
            return new DateTimeOffset(dateTime_);
        }
        public static string ToLocalDateTimeString(this DateTime dateTimeUtc_, string dateFormat_, string timeFormat_)
        {
            DateTime localDateTime;

            localDateTime = dateTimeUtc_.ToLocalTime();
            // The year-0001 test is made on the local date, so only values that are still
            // 0001-01-01 after conversion get a zero time instead of timeFormat_.
            if (dateTimeUtc_.ToLocalDateString("yyyy-MM-dd") == "0001-01-01")
                return localDateTime.ToString(dateFormat_ + " 00:00:00");
            else
                return localDateTime.ToString(dateFormat_ + " " + timeFormat_);
        }
        public static string ToLocalDateString(this DateTime dateTimeUtc_, string dateFormat_)
        {
            return dateTimeUtc_.ToLocalTime().ToString(dateFormat_);
        }
        public static string ToLocalTimeString(this DateTime dateTimeUtc_, string timeFormat_)
        {
            DateTime localDateTime;

            localDateTime = dateTimeUtc_.ToLocalTime();
            if (dateTimeUtc_.ToLocalDateString("yyyy-MM-dd") == "0001-01-01")
                return localDateTime.ToString("00:00:00");
            else
                return localDateTime.ToString(timeFormat_);
        }
        public static string Serialize(this DateTimeOffset dateTimeOffset_, string format_)
        {
            string result;

            result = dateTimeOffset_.LocalDateTime.ToString(format_);
            // The default value gives an empty string; any other value loses every colon, so
            // format HH:mm on 14:30 local gives 1430 where the time separator is a colon.
            if (dateTimeOffset_ == default(DateTimeOffset))
                result = String.Empty;
            else
                result = result.Replace(":", "");
            return result;
        }
        public static string ToMySqlDateTimeString(this DateTime datetime)
        {
            return datetime.ToString("yyyy-MM-dd HH:mm:ss");
        }
        public static string ToMySqlDateString(this DateTime datetime)
        {
            return datetime.ToString("yyyy-MM-dd");
        }
        public static string ToDateTime(this DateTime datetime_, System.Globalization.DateTimeFormatInfo formatInfo_)
        {
            return datetime_.ToString(formatInfo_.ShortDatePattern + " " + formatInfo_.ShortTimePattern);
        }
        public static string ToDate(this DateTime datetime_, System.Globalization.DateTimeFormatInfo formatinfo_)
        {
            return datetime_.ToString(formatinfo_.ShortDatePattern);
        }
        public static string ToTime(this DateTime datetime_, System.Globalization.DateTimeFormatInfo formatInfo_)
        {
            return datetime_.ToString(formatInfo_.ShortTimePattern);
        }
        /// <summary>
        /// calculate the number of hours between two dates
        /// </summary>
        public static int DiffInHours(this DateTime oldest, DateTime newest)
        {
            // A MinValue on either side, or an oldest later than newest, gives 0 instead of a
            // negative or huge count.
            if (newest == DateTime.MinValue || oldest == DateTime.MinValue)
                return 0;
            if (oldest > newest)
                return 0;
            // Convert.ToInt32 rounds to the nearest whole hour, halves to even: 2.5 hours gives 2,
            // 3.5 gives 4, 90 minutes gives 2.
            return Convert.ToInt32(newest.Subtract(oldest).TotalHours);
        }

        /// <summary>
        /// Converts the given date to the first day of the same month.
        /// </summary>
        public static DateTime FirstDayOfMonth(this DateTime value)
        {
            // Keeps the time of day to the second; milliseconds are dropped and the result has
            // Unspecified kind.
            return new DateTime(value.Year, value.Month, 1, value.Hour, value.Minute, value.Second);
        }

        // <summary>
        /// Gets the number of days for the month contained in the given DateTime. 
        /// 
        /// For example, dateValue = "2012.02.28", the number of days in Feb is 29.
        /// </summary>
        public static int DaysInMonth(this DateTime value)
        {
            return DateTime.DaysInMonth(value.Year, value.Month);
        }
        /// <summary>
        /// Converts the given date to the last day of the same month.
        /// </summary>
        public static DateTime LastDayOfMonth(this DateTime value)
        {
            // DaysInMonth gives the last day with leap years counted; the time of day is kept as
            // in FirstDayOfMonth.
            return new DateTime(value.Year, value.Month, value.DaysInMonth(), value.Hour, value.Minute, value.Second);
        }
    }
}
