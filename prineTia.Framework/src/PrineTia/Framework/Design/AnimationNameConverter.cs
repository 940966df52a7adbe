using System;
using System.ComponentModel;
using System.Globalization;

namespace PrineTia.Framework.Design
{
    /// <summary>
    /// Provides a list of the animation names of a skinned model.
    /// </summary>
    public class AnimationNameConverter : StringConverter
    {
        #region Method Region

        /// <summary>
        /// Converts the given value object to the specified destination type.
        /// </summary>
        /// <param name="context">An ITypeDescriptorContext that provides a format context.</param>
        /// <param name="culture">A CultureInfo object. If a null reference (Nothing in Visual Basic) is passed, the current culture is assumed.</param>
        /// <param name="value">The Object to convert.</param>
        /// <param name="destinationType">The Type to convert the value parameter to.</param>
        /// <returns>An Object that represents the converted value.</returns>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // Null is displayed as "(None)" so the property grid can show and select "no
            // animation".
            if (destinationType == typeof(string))
            {
                if (value == null) { return "(None)"; }
                return value.ToString();
            }
            else
            {
                return base.ConvertTo(context, culture, value, destinationType);
            }
        }

        /// <summary>
        /// Converts the given object to the type of this converter, using the specified context and culture information.
        /// </summary>
        /// <param name="context">An ITypeDescriptorContext that provides a format context.</param>
        /// <param name="culture">The CultureInfo to use as the current culture.</param>
        /// <param name="value">The Object to convert.</param>
        /// <returns>An Object that represents the converted value.</returns>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string)
            {
                // "(None)" maps back to null, the reverse of ConvertTo, so the sentinel string is
                // never stored as a name.
                if ((string)value == "(None)") { return null; }
                return value;
            }
            else
            {
                return base.ConvertFrom(context, culture, value);
            }
        }

        /// <summary>
        /// Returns whether this converter has a standard set of values that can be picked from a list, using a specified context.
        /// </summary>
        /// <param name="context">An ITypeDescriptorContext that provides a format context.</param>
        /// <returns>true if GetStandardValues should be called to find a common set of values the object supports; otherwise, false.</returns>
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            // Returning true makes the property grid show a drop-down list; exclusivity is not
            // set, so names can still be typed freely.
            return true;
        }

        /// <summary>
        /// Returns a collection of standard values for the data type this type converter is designed for when provided with a format context.
        /// </summary>
        /// <param name="context">An ITypeDescriptorContext that provides a format context that can be used to extract additional information about the environment from which this converter is invoked.</param>
        /// <returns>A StandardValuesCollection that holds a standard set of valid values, or null if the data type does not support a standard set of values.</returns>
        public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            // The list is built only when the edited object is a SkinnedModel; if context is null,
            // this line throws.
            Graphics.SkinnedModel skinnedModel = context.Instance as Graphics.SkinnedModel;
            if (skinnedModel == null)
            {
                return base.GetStandardValues(context);
            }
            else
            {
                // One extra slot holds "(None)"; for example, 3 animations give 4 entries.
                string[] animations = new string[skinnedModel.Animations.Count + 1];
                animations[0] = "(None)";
                for (int i = 1; i < animations.Length; i++)
                {
                    // The index is shifted by one because slot 0 holds the sentinel.
                    animations[i] = skinnedModel.Animations[i-1].Name;
                }
                return new StandardValuesCollection(animations);
            }
        }

        #endregion
    }
}
