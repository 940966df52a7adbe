using System;
using System.Windows.Forms;
namespace prineTia.Framework
{
    public static class TextBoxExtensions
    {
        /// <summary>
        /// tries to parse the text box value to a numeric
        /// return null if not a numerical
        /// </summary>
        public static decimal? ToDecimal(this TextBox tb_)
        {
            decimal result;
            if (String.IsNullOrWhiteSpace(tb_.Text))
                return null;
            if (Decimal.TryParse(tb_.Text, out result))
                return result;
            return null;
        }
        public static int? ToInt(this TextBox tb_)
        {
            int result;
            if (String.IsNullOrWhiteSpace(tb_.Text))
                return null;
            if (Int32.TryParse(tb_.Text, out result))
                return result;
            return null;
        }
    }
}
