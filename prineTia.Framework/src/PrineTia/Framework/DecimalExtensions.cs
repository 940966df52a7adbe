/*
 * Rounds decimals in steps and converts weights and lengths between units. Weight conversion goes
 * through grams and length conversion through millimetres, so each unit needs only one factor to
 * or from the base unit. Converted results are rounded to three decimal places, and an
 * unrecognised unit yields 0 rather than an error.
 */
using System;


namespace prineTia.Framework
{
    public static class DecimalExtensions
    {
        /// <summary>
        /// Rounds away from zero one place at a time, from 6 decimals down to dp, so each rounding
        /// carries into the next. For example, 2.4445 with dp 2 becomes 2.445 and then 2.45, where
        /// a single rounding would give 2.44. A dp above 6 returns the value unchanged, and a dp of
        /// 0 or less rounds to a whole number.
        /// </summary>
        public static decimal? xRound(this decimal? val, int dp)
        {
            if (!val.HasValue) return val;
            decimal curVal = val.Value;
            for (int i = 6; i > -1; --i)
            {
                if (i < dp) return curVal;
                curVal = Math.Round(curVal, i, MidpointRounding.AwayFromZero);
            }
            return new decimal?(curVal);
        }

        /// <summary>
        /// Same stepwise rounding as the nullable overload.
        /// </summary>
        public static decimal xRound(this decimal val, int dp)
        {
            decimal curVal = val;
            for (int i = 6; i > -1; --i)
            {
                if (i < dp) return curVal;
                curVal = Math.Round(curVal, i, MidpointRounding.AwayFromZero);
            }
            return curVal;
        }

        /// <summary>
        /// Units compare case-insensitively, and equal units return the value unrounded. Example: 2
        /// LB to KG is 2 × 453.59237 = 907.18474 g, then ÷ 1000 = 0.90718474, rounded to 0.907.
        /// </summary>
        public static decimal? ConvertWeight(this decimal? value, string fromUnits, string toUnits)
        {
            if (!value.HasValue || toUnits.ToUpper() == fromUnits.ToUpper())
                return value;

            switch (toUnits.ToUpper())
            {
                case "OZ":
                    return Math.Round((value.ToGrams(fromUnits) / 28.34952M), 3);

                case "LB":
                    return Math.Round((value.ToGrams(fromUnits) / 453.59237M), 3);

                case "MG":
                    return Math.Round(value.ToGrams(fromUnits) * 1000, 3);

                case "G":
                    return Math.Round(value.ToGrams(fromUnits), 3);

                case "KG":
                    return Math.Round(value.ToGrams(fromUnits) / 1000M, 3);
                default: return 0;
            }
        }

        /// <summary>
        /// An unknown source unit gives 0, which ConvertWeight then passes on as 0.
        /// </summary>
        public static decimal ToGrams(this decimal? value, string units)
        {
            if (!value.HasValue) return decimal.Zero;
            switch (units.ToUpper())
            {
                case "OZ":
                    return value.Value * 28.34952M;

                case "LB":
                    return value.Value * 453.59237M;

                case "MG":
                    return value.Value / 1000M;

                case "G":
                    return value.Value;

                case "KG":
                    return value.Value * 1000M;

                default: return Decimal.Zero;
            }
        }

        /// <summary>
        /// There is no equal-units shortcut, so even MM to MM is rounded to three places. Example:
        /// 1 IN gives 25.4 mm × 0.039370 = 0.999998, which rounds to 1.
        /// </summary>
        public static decimal? ConvertHeight(this decimal? value, string fromUnits, string toUnits)
        {
            if (!value.HasValue) return value;
            switch (toUnits.ToUpper())
            {
                case "IN":
                    return Math.Round(value.ToMM(fromUnits) * .039370M, 3);

                case "FT":
                    return Math.Round(value.ToMM(fromUnits) / 304.8M, 3);

                case "M":
                    return Math.Round(value.ToMM(fromUnits) / 1000M, 3);

                case "CM":
                    return Math.Round(value.ToMM(fromUnits) / 10M, 3);

                case "MM":
                    return Math.Round(value.ToMM(fromUnits), 3);

                default: return 0;
            }
        }

        public static decimal ToMM(this decimal? value, string units)
        {
            if (!value.HasValue) return Decimal.Zero;
            switch (units.ToUpper())
            {
                case "IN":
                    return value.Value * 25.4M;

                case "FT":
                    return value.Value * 304.8M;

                case "M":
                    return value.Value * 1000M;

                case "CM":
                    return value.Value * 10M;

                case "MM":
                    return value.Value;

                default: return Decimal.Zero;
            }
        }

        /// <summary>
        /// Null gives null. The text uses the current culture and keeps the rounded value's own
        /// scale, so 1.5 with dp 3 prints "1.5", not "1.500".
        /// </summary>
        public static string FromDecimal(this decimal? value_, int dp_)
        {
            if (!value_.HasValue) return null;
            var val = value_.xRound(dp_);
            return string.Format("{0}", val);
        }
    } // class
}
