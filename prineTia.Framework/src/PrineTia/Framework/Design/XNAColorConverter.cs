/*
 * Converts colour values to and from text for property editors. Null is written as the placeholder
 * "(None)", and either that placeholder or the {R:# G:# B:# A:#} pattern is read back into a
 * Color.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using Xna = Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Design;
using Microsoft.Xna.Framework.Graphics;

namespace PrineTia.Framework.Design
{
    public class XNAColorConverter : StringConverter
    {
        private const string _nullString = "(None)";

        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                if (value == null)
                {
                    return _nullString;
                }

                return value.ToString();
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            if (value is string)
            {
                if ((string)value == _nullString)
                {
                    return null;
                }

                // The pattern is not anchored, so it is found anywhere in the text and any
                // characters around it are ignored; each component must be plain decimal digits.
                Regex regex = new Regex(@"\{R:(?<R>\d+) G:(?<G>\d+) B:(?<B>\d+) A:(?<A>\d+)\}");

                Match match = regex.Match((string)value);

                if (!match.Success)
                {
                    throw new Exception("The string is not in the format: {R:# G:# B:# A:#}.");
                }

                // Because \d+ accepts any length, a component above 255 such as "R:300" passes the
                // match but makes byte.Parse throw an OverflowException.
                byte R = byte.Parse(match.Groups["R"].Value);
                byte G = byte.Parse(match.Groups["G"].Value);
                byte B = byte.Parse(match.Groups["B"].Value);
                byte A = byte.Parse(match.Groups["A"].Value);

                return new Color(R, G, B, A);
            }

            return base.ConvertFrom(context, culture, value);
        }
    }
}
