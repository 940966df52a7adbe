/*
 * Converts DataTable rows into lists of objects by matching column names to property names
 * case-insensitively. ConvertTo and ConvertToList do the same work: each collects the column names
 * once and calls getObject for every row. If any row fails, the exception is caught and an empty
 * list is returned, not the rows converted so far.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.Reflection;


namespace prineTia.Framework
{
    public static class DataTableExtensions
    {
        public static bool HasRows(this DataTable dt)
        {
            return dt.Rows.Count > 0;
        }

        public static List<T> ConvertTo<T>(this DataTable datatable) where T : new()
        {
            List<T> Temp = new List<T>();
            try
            {
                List<string> columnsNames = new List<string>();
                foreach (DataColumn DataColumn in datatable.Columns)
                    columnsNames.Add(DataColumn.ColumnName);
                Temp = datatable.AsEnumerable().ToList().ConvertAll<T>(row => getObject<T>(row, columnsNames));
                return Temp;
            }
            catch
            {
                return Temp;
            }
        }

        /// <summary>
        /// For each public property, finds a column whose lower-cased name equals the property's
        /// lower-cased name. The property is skipped when the cell text is empty, which includes
        /// DBNull. Nullable properties have "$" and "," removed first, so "$1,234.50" becomes
        /// 1234.50. Enums are parsed by name or number, case-sensitively. Other types have "%"
        /// removed, so "12%" becomes 12. Conversion errors propagate to the caller.
        /// </summary>
        public static T getObject<T>(DataRow row, List<string> columnsName) where T : new()
        {
            T obj = new T();

            try
            {
                string columnname = "";
                string value = "";

                PropertyInfo[] Properties;
                Properties = typeof(T).GetProperties();

                foreach (PropertyInfo objProperty in Properties)
                {
                    columnname = columnsName.Find(name => name.ToLower() == objProperty.Name.ToLower());

                    if (!string.IsNullOrEmpty(columnname))
                    {
                        value = row[columnname].ToString();

                        if (!string.IsNullOrEmpty(value))
                        {
                            if (Nullable.GetUnderlyingType(objProperty.PropertyType) != null)
                            {
                                value = row[columnname].ToString().Replace("$", "").Replace(",", "");
                                objProperty.SetValue(obj, Convert.ChangeType(value, Type.GetType(Nullable.GetUnderlyingType(objProperty.PropertyType).ToString())), null);
                            }
                            else if (objProperty.PropertyType.IsEnum)
                            {
                                objProperty.SetValue(obj, Enum.Parse(objProperty.PropertyType, value));
                            }
                            else
                            {
                                value = row[columnname].ToString().Replace("%", "");
                                objProperty.SetValue(obj, Convert.ChangeType(value, Type.GetType(objProperty.PropertyType.ToString())), null);
                            }
                        }
                    }
                }
                return obj;
            }
            catch
            {
                throw;
            }
        }


        public static List<T> ConvertToList<T>(this DataTable datatable) where T : new()
        {
            List<T> Temp = new List<T>();
            try
            {
                List<string> columnsNames = new List<string>();
                foreach (DataColumn DataColumn in datatable.Columns)
                    columnsNames.Add(DataColumn.ColumnName);
                Temp = datatable.AsEnumerable().ToList().ConvertAll<T>(row => getObject<T>(row, columnsNames));
                return Temp;
            }
            catch
            {
                return Temp;
            }
        }
    } // class

  



}
