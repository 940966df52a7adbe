using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms.Design;

namespace PrineTia.Framework.Design
{
	/// <summary>
	/// Provides an editor for lists of objects.
	/// </summary>
	/// <typeparam name="T">The items type.</typeparam>
	public class ListEditor<T> : UITypeEditor
	{
		#region Methods

		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
		{
			return UITypeEditorEditStyle.Modal;
		}

		public override bool GetPaintValueSupported(ITypeDescriptorContext context)
		{
			return false;
		}

		/// <summary>
		/// Shows the editor dialog.
		/// </summary>
		/// <param name="provider">The service provider.</param>
		/// <param name="value">The list being edited.</param>
		/// <returns>The updated value if the user clicks OK.</returns>
		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			// Get the environment's service that shows the dialog.
			IWindowsFormsEditorService service = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));

			// If the service was found...
			if (service != null)
			{
				// Create the form.
				using (ListEditorForm<T> form = new ListEditorForm<T>(value as List<T>))
				{
					// Show the dialog box based on the results return the new text.
					if (service.ShowDialog(form) == System.Windows.Forms.DialogResult.OK)
					{
						return form.Items;
					}
				}
			}

			// If we get here, either the user clicked cancel or service wasn't found.
			// Return the old value.
			return value;
		}
		#endregion
	}
}
