/*
 * Reads typed values from DataRow columns and writes values back, treating a null row and DBNull
 * as missing. Each column name first passes through Sanitize, which strips backticks, so "`Age`"
 * and "Age" address the same column. The numeric, char and date readers parse the cell's text with
 * the current culture. On failure they return null, MinValue, -1 or an empty string, depending on
 * the method. ToObject maps a whole row onto a new object by property name.
 */
using System;
using System.Data;
using System.Globalization;
using System.Reflection;


namespace prineTia.Framework
{
    public static class DataRowExtensions 
    {
        /// <summary>
        /// Casts directly, so a non-null cell that does not hold a byte array throws
        /// InvalidCastException.
        /// </summary>
        public static byte[] ToByte(this DataRow row, string colName)
        {
            if (row == null) return null;
            if (row[Sanitize(colName)] == DBNull.Value) return null;
            return (byte[])row[Sanitize(colName)];
        }

        /// <summary>
        /// The stored value is turned into text and parsed back, so a stored 1.5 gives 1.5f. Text
        /// that does not parse gives null.
        /// </summary>
        public static float? toFloat(this DataRow row, string colName)
        {
            if (row == null) return null;
            if (row[Sanitize(colName)] == DBNull.Value) return null;
            float res = 0;
            if (float.TryParse(row[Sanitize(colName)].ToString(), out res)) return res;
            else return null;
        }

        /// <summary>
        /// Succeeds only when the text is exactly one character: "Y" gives 'Y', while "YES" gives
        /// null.
        /// </summary>
        public static char? ToChar(this DataRow row, string colName)
        {
            if (row == null) return null;
            if (row[Sanitize(colName)] == DBNull.Value) return null;

            char result;
            if (char.TryParse(row[Sanitize(colName)].ToString(), out result)) return result;
            return null;  
        }

        /// <summary>
        /// There is no DBNull check here. DBNull's text is empty, TryParse fails and MinValue is
        /// returned. The literal zero-date string is also mapped straight to MinValue.
        /// </summary>
        public static DateTime DbToDateTime(this DataRow row, string colName)
        {
            if (row == null) return DateTime.MinValue;
            if (row[Sanitize(colName)].ToString() == "0001-01-01 00:00:00") return DateTime.MinValue;

            DateTime result;
            if (DateTime.TryParse(row[Sanitize(colName)].ToString(), out result)) return result;
            return DateTime.MinValue;
        }

        public static decimal? ToDecimal(this DataRow row, string colName)
        {
            if (row == null) return null;
            if (row[Sanitize(colName)] == DBNull.Value) return null;

            decimal res;
            if (decimal.TryParse(row[Sanitize(colName)].ToString(), out res)) return res;
            return null;
        }

        public static double? ToDouble(this DataRow row, string colName)
        {
            if (row == null) return null;
            if (row[Sanitize(colName)] == DBNull.Value) return null;

            double result;
            if (double.TryParse(row[Sanitize(colName)].ToString(), out result)) return result;
            return null;
        }

        /// <summary>
        /// fNullable decides the result for a null row or a DBNull cell: null when true, -1 when
        /// false. Text that is present but is not an int, such as "12.5", gives null either way.
        /// </summary>
        public static int? ToInt(this DataRow row, string colName, bool fNullable = true)
        {
            if (row == null)
            {
                if(fNullable) return null;
                else return -1;
            }

            if (row[Sanitize(colName)] == DBNull.Value && fNullable) return null;
            if (row[Sanitize(colName)] == DBNull.Value) return -1;

            int result = -1;
            if (int.TryParse(row[Sanitize(colName)].ToString(), out result)) return result;
            return null;
        }

        /// <summary>
        /// Expects the cell to hold a DateTime object and does not parse text. DBNull gives
        /// MinValue.
        /// </summary>
        public static DateTime ToDbDateTime(this DataRow row, string colName)
        {
            if (row[Sanitize(colName)] == DBNull.Value) return DateTime.MinValue;
            return (System.DateTime)row[Sanitize(colName)];
        }

        /// <summary>
        /// Column existence is checked with the name as given, before backticks are removed. A
        /// missing column or DBNull gives an empty string, and a null row gives null.
        /// </summary>
        public static string ToDbString(this DataRow row, string colName)
        {
            if (row == null) return null;
            if (!row.Table.Columns.Contains(colName))
            {
                return string.Empty;
            }
            if (row[Sanitize(colName)] == DBNull.Value) return string.Empty;
            return row[Sanitize(colName)].ToString();
        }

        /// <summary>
        /// The format is the short date and short time patterns joined by a space, for example
        /// "MM/dd/yyyy HH:mm" with the invariant culture. A null row gives MinValue in that format,
        /// while DBNull gives null.
        /// </summary>
        public static string ToStringXlabDateTime(this DataRow row, string colName, DateTimeFormatInfo formatInfo_)
        {
            if (row == null) return DateTime.MinValue.ToString(formatInfo_.ShortDatePattern + " " + formatInfo_.ShortTimePattern);
            if (row[Sanitize(colName)] == DBNull.Value) return null;
            return ((DateTime)row[Sanitize(colName)]).ToString(formatInfo_.ShortDatePattern + " " + formatInfo_.ShortTimePattern);
        }

        /// <summary>
        /// A null row, a missing column or DBNull gives false. Other values go through
        /// Convert.ToBoolean, so a nonzero number gives true.
        /// </summary>
        public static bool ToBool(this DataRow row, string colName)
        {
            if (row == null) return false;
            if(!row.Table.Columns.Contains(colName))
            {
                return false;
            }
            if (row[Sanitize(colName)] == DBNull.Value) return false;
            return Convert.ToBoolean(row[Sanitize(colName)]);
        }

        /// <summary>
        /// A null value is stored as DBNull.Value, the form a DataRow uses for a missing value.
        /// </summary>
        public static void FromDbItem(this DataRow dr, string column, object value)
        {
            if (value == null)
                dr[Sanitize(column)] = DBNull.Value;
            else
                dr[Sanitize(column)] = value;
        }

        /// <summary>
        /// Property names must match column names exactly, since GetProperty is case-sensitive.
        /// DBNull cells and columns without a matching property are skipped, leaving the new
        /// object's defaults.
        /// </summary>
        public static T ToObject<T>(this DataRow dataRow) where T : new()
        {
            T item = new T();
            foreach (DataColumn column in dataRow.Table.Columns)
            {
                PropertyInfo prop = item.GetType().GetProperty(column.ColumnName);

                if (prop != null && dataRow[column] != DBNull.Value)
                {
                    object value = Convert.ChangeType(dataRow[column], prop.PropertyType);
                    prop.SetValue(item, value, null);
                }
            }
            return item;
        }

        /// <summary>
        /// Only backticks are removed; every other character passes through unchanged.
        /// </summary>
        static string Sanitize(string itm_)
        {
            string sanitize = itm_.Replace("`", "");
            return sanitize;
        }
    }
}
