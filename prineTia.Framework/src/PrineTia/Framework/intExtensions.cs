using System;
namespace prineTia.Framework;

public static class intExtensions
{

    /// <summary>
    /// Convert an age number to an prineTia.Framework age text/format
    /// </summary>
    /// <param name="age_">
    /// The age amount in hours
    /// </param>
    /// <returns></returns>
    public static string ToAge(this int? age_, bool fText = false)
    {
        /// Convert the value given as hours to an internal prineTia.Framework age format
        ///  *) An age may be represented in
        ///   Years, Months, Days, and Hours
        ///   Y, M, D, H
        ///  *) The largest unit that divides the hours evenly is used

        if (!age_.HasValue) return "";
        if (age_ == 0) return "0";

        decimal _hourYear = (decimal)age_ / 8760;
        decimal _hourMonth = (decimal)age_ / 730;
        decimal _hourDay = (decimal)age_ / 24;

        // Return years
        if (_hourYear != 0 && _hourYear == Math.Truncate(_hourYear))
        {
            if (fText && _hourYear == 1) return $"{_hourYear} Year ago";
            if (fText) return $"{_hourYear} Years ago";
            return $"{_hourYear}Y";
        }

        // Return months
        if (_hourMonth != 0 && _hourMonth == Math.Truncate(_hourMonth))
        {
            if (fText && _hourMonth == 1) return $"{_hourMonth} Month ago";
            if (fText) return $"{_hourMonth} Months ago";
            return $"{_hourMonth}M";
        }

        // Return days
        if (_hourDay != 0 && _hourDay == Math.Truncate(_hourDay))
        {
            if (fText && _hourDay == 1) return $"{_hourDay} Day ago";
            if (fText) return $"{_hourDay} Days ago";
            return $"{_hourDay}D";
        }

        // Return hours
        if (fText && age_ == 1) return $"{age_} Hour ago";
        if (fText) return $"{age_} Hours ago";
        return $"{age_}H";

    }
}
