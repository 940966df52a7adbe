using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using PrineTia.Framework.Graphics;

namespace PrineTia.Framework.Design
{
	/// <summary>
	/// Converts names references to ObjectXs to lists of the objects.
	/// </summary>
	/// <typeparam name="T">Type of ObjectX to allow to populate.</typeparam>
	public class ObjectXConverter<T> : StringConverter where T : ObjectX
	{
		/// <summary>
		/// The property grid shows this text for a null reference and converts it back to null.
		/// </summary>
		private const string _nullString = "(None)";

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string))
			{
				if (value == null)
					return _nullString;
				else
					return value;
			}

			return base.ConvertTo(context, culture, value, destinationType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			if (value is string)
			{
				if ((string)value == _nullString)
					return null;
				else
					return value;
			}

			return base.ConvertFrom(context, culture, value);
		}

		public override bool GetStandardValuesSupported(System.ComponentModel.ITypeDescriptorContext context)
		{
			return true;
		}

		public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			// Get the owning scene.
			Scene scene = GetScene(context);

			// If the owning scene could not be found, return nothing.
			if (scene == null)
				return base.GetStandardValues(context);

			// Make a list of systems that can be affected by this system.
			List<object> list = new List<object>();

			// Search through all the objects in the scene, adding affectable ones to the list.
			foreach (ObjectX obj in scene.Objects)
			{
				// Only names are listed, matching the string properties this converter is attached
				// to, such as a light name.
				if (obj is T)
					list.Add(obj.Name);
			}

			// Add null if the attribute is not set to NotNullableAttribute.
			if (!context.PropertyDescriptor.Attributes.Matches(new NotNullableAttribute()))
				list.Add(null);

			return new StandardValuesCollection(list);
		}

		/// <summary>
		/// Returns the scene that owns this system, whether the context instance is the scene itself, an ObjectX in the
		/// scene, or a component of an ObjectX.
		/// </summary>
		/// <param name="context">Context containing the conversion data.</param>
		/// <returns>Scene that contains this system, or null if one could not be found.</returns>
		private Scene GetScene(ITypeDescriptorContext context)
		{
			// Check if the context instance is a scene.
			if (context.Instance is Scene)
				return context.Instance as Scene;

			// Check if the context instance is an ObjectX.
			if (context.Instance is ObjectX)
				return (context.Instance as ObjectX).ParentScene;

			// Give up.
			return null;
		}
	}
}
