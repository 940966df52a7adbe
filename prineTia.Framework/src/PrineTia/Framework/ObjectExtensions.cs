using System;

namespace prineTia.Framework
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// An object extension method that returns a string appropriate for a 
        /// parameterized string value.
        /// <para>In general terms, this procedure helps determine what the formatted
        /// string should be set as when used as a param value.</para>
        /// <para>If the string is controlled server side, there can be some further
        /// insight on conversions which would make DateOnly different than DateTime,
        /// for example.</para>
        /// </summary>
        /// <param name="value_"></param>
        /// <param name="opts_"></param>
        /// <returns>string</returns>
        public static string ToSqlParamString(this object value_, eStringAfiOptions opts_)
        {
            if (value_ == null) return DBNull.Value.ToString();

            // is the type an ENUM? If so, we want int state
            if (value_.GetType().BaseType == typeof(Enum)) value_ = Convert.ChangeType(value_, TypeCode.Int32);

            return value_ switch 
            {
                int i => i.ToString(),
                long l => l.ToString(),
                string s => s,
                decimal d => d.ToString(),
                bool b => (opts_.Has(eStringAfiOptions.BoolAsDigit)) ? b ? "1" : "0" : b ? "true" : "false",
                DateTime dt => (opts_.Has(eStringAfiOptions.None)) ? 
                    dt.ToString("yyyy-MM-dd HH:mm:ss") : 
                    _getDateTimeOffset(dt.ToDateTimeOffset(), opts_),
                _ => string.Empty
            };
        }

        private static string _getDateTimeOffset(DateTimeOffset value_, eStringAfiOptions opts_)
        {
            switch (opts_)
            {
                case eStringAfiOptions.DateOnly:
                    return value_.Serialize("yyyyMMdd");
                case eStringAfiOptions.DateTimeDTS:
                    return value_.Serialize("yyyyMMddHHmmss.fff");
                case eStringAfiOptions.DateTimeDTSZ:
                    return value_.Serialize("yyyyMMddHHmmss.ffffzzzz");
                case eStringAfiOptions.DateTimeDTZ:
                    return value_.Serialize("yyyyMMddHHmmsszzzz");
                case eStringAfiOptions.DateTimeStandard:
                    return value_.Serialize("yyyyMMddHHmmss");
                case eStringAfiOptions.DateTimeMedium:
                    return value_.Serialize("yyyyMMddHHmm");
            }

            return string.Empty;
        }

        /// <summary>
        /// A decimal extension method that returns the decimal representation of 
        /// this object. 
        /// <para>Null if parse or exception, else parsed or converted result.</para>
        /// </summary>
        /// <param name="value_"></param>
        /// <returns>decimal?</returns>
        public static decimal? OtoDecimal(this object value_)
        {
            if (value_ == null) return null;
            if (decimal.TryParse(value_.ToString(), out var result)) return result;

            return null;
        }

        /// <summary>
        /// A DateTime extension method that returns the date representation of 
        /// this object. 
        /// <para>Min date if parse or exception, else parsed or converted result.</para>
        /// </summary>
        /// <param name="value_"></param>
        /// <returns>DateTime</returns>
        public static DateTime OtoDateTime(this object value_)
        {
            if (value_ == null) return DateTime.MinValue;
            
            if (value_.GetType() == typeof(string))
            {
                if (DateTime.TryParse(value_.ToString(), out var result))
                    return result;
                return DateTime.MinValue;
            }

            // if non-null and correct type
            if (value_.GetType() == typeof(DateTime)) return (DateTime)value_;

            return DateTime.MinValue;
        }

        /// <summary>
        /// A bool extension method that returns the bool representation of 
        /// this object. 
        /// <para>False if parse or exception, else parsed or converted result.</para>
        /// </summary>
        /// <param name="value_"></param>
        /// <returns>bool</returns>
        public static bool OtoBool(this object value_)
        {
            if (value_ == null) return false;
            
            if (value_.GetType() == typeof(int))
            {
                return ((int)value_ == 0 ? 0 : 1) == 1;
            }
            // if non-null and correct type
            if (value_.GetType() == typeof(bool)) return (bool)value_;

            return false;
        }

        /// <summary>
        /// An int extension method that returns the int representation of 
        /// this object. 
        /// <para>-1 if null or parse fails, else parsed result.</para>
        /// </summary>
        /// <param name="value_"></param>
        /// <returns>int</returns>
        public static int OtoInt(this object value_)
        {
            if (value_ == null) return -1;
            
            if (int.TryParse(value_.ToString(), out var result))
                return result;

            return -1;
        }

        /// <summary>
        /// This is just returned as ToString -- but added as a standard supplemental for
        /// our API usage
        /// </summary>
        /// <param name="value_"></param>
        /// <returns></returns>
        public static string OtoString(this object value_)
        {
            if (value_ == null) return string.Empty;
            return value_.ToString();
        }

        public static string OToStringXLabDate(this object value_, System.Globalization.DateTimeFormatInfo formatInfo_)
        {

            if (value_ == null) return DateTime.MinValue.ToString(formatInfo_.ShortDatePattern ?? "");
            if (value_.GetType() != typeof(DateTime)) return DateTime.MinValue.ToString(formatInfo_.ShortDatePattern ?? "");


            DateTime dt = (DateTime)value_;
            return dt.ToString(formatInfo_.ShortDatePattern ?? "");
        }

        public static string OToStringXlabDateTime(this object value_, System.Globalization.DateTimeFormatInfo formatInfo_)
        {

            if (value_ == null) return DateTime.MinValue.ToString(formatInfo_.ShortDatePattern + ' ' + formatInfo_.ShortTimePattern);

            if (value_.GetType() != typeof(DateTime)) return DateTime.MinValue.ToString(formatInfo_.ShortDatePattern + ' ' + formatInfo_.ShortTimePattern);


            return ((DateTime)value_).ToString(formatInfo_.ShortDatePattern + ' ' + formatInfo_.ShortTimePattern);
        }
    }
}
