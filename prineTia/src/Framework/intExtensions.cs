/*
 * Formats an age held as one integer count in the largest unit that divides it exactly. The result
 * is either a short suffix form such as 2Y or text such as 2 Years ago.
 */
using System;

namespace prineTia.Framework
{
    public static class intExtensions
    {
        /// <summary>
        /// Converts a given age to the specified format
        /// </summary>
        public static String ToAge(this Int32? age_, bool fText = false)
        {
            if (age_ == null)
                return String.Empty;
            decimal years, months, days;

            if (age_ == 0)
                return "0";

            // Each quotient is tested for being whole in the order years, months, days: 17520
            // gives 2Y, 1460 gives 2M, 48 gives 2D, and 5 falls through to 5H. FromAge multiplies
            // by these same factors.
            years = (decimal)age_.Value / 8760;
            months = (decimal)age_.Value / 730;
            days = (decimal)age_.Value / 24;

            if (years != decimal.Zero && years == Math.Truncate(years))
            {
                if (fText && years == 1)
                    return String.Format("{0} Year ago", years);
                if (fText)
                    return String.Format("{0} Years ago", years);
                return String.Format("{0}Y", years);
            }
            if (months != decimal.Zero && months == Math.Truncate(months))
            {
                if (fText && months == 1)
                    return String.Format("{0} Month ago", months);
                if (fText)
                    return String.Format("{0} Months ago", months);
                return String.Format("{0}M", months);
            }
            if (days != decimal.Zero && days == Math.Truncate(days))
            {
                if (fText && days == 1)
                    return String.Format("{0} Day ago", days);
                if (fText)
                    return String.Format("{0} Days ago", days);
                return String.Format("{0}D", days);
            }
            // Reached only when no divisor gives a whole quotient, so the raw count is printed
            // unchanged with the H unit.
            if (fText && age_ == 1)
                return string.Format("{0} Hour ago", age_);
            if (fText)
                return String.Format("{0} Hours ago", age_);
            return String.Format("{0}H", age_);
        }
    }

}
