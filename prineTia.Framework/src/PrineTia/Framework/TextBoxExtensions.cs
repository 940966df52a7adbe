/*
 * Extension methods that parse a TextBox's text to nullable numbers, returning null for blank or
 * unparseable text instead of throwing.
 */
using System.Windows.Forms;

namespace prineTia.Framework
{
    public static class TextBoxExtensions
    {
        public static decimal? ToDecimal(this TextBox tb_)
        {
            if (string.IsNullOrWhiteSpace(tb_.Text))
                return null;

            decimal retVal;

            // TryParse without a format provider uses the current culture, so decimal separators
            // follow the user's locale.
            if (decimal.TryParse(tb_.Text, out retVal))
            {
                return retVal;
            }
            else
                return null;
        }

        public static int? ToInt(this TextBox tb_)
        {
            if (string.IsNullOrWhiteSpace(tb_.Text))
                return null;

            int retVal;

            if (int.TryParse(tb_.Text, out retVal))
                return retVal;
            else
                return null;
        }
    }
}
