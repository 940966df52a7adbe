/*
 * Lets the standard Windows Forms color editor edit and draw XNA Color values by turning them into
 * System.Drawing.Color on the way in and back into XNA Color on the way out.
 */
#region Using Statements
using System;
using System.ComponentModel;
using System.Drawing.Design;
using Microsoft.Xna.Framework.Graphics;
#endregion

namespace PrineTia.Framework.Design
{
    public class XNAColorEditor : ColorEditor
    {
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            Color xnaColor = (Color)value;
            // FromArgb reads the packed value's bytes as alpha, red, green and blue, from high to
            // low.
            System.Drawing.Color systemDrawingColor = System.Drawing.Color.FromArgb((int)xnaColor.PackedValue);

            systemDrawingColor = (System.Drawing.Color)base.EditValue(context, provider, systemDrawingColor);

            // Rebuilt component by component rather than from a packed value.
            return new Color(systemDrawingColor.R, systemDrawingColor.G, systemDrawingColor.B, systemDrawingColor.A);
        }

        public override void PaintValue(PaintValueEventArgs e)
        {
            // Values of any other type go to the base painter unchanged.
            if (e.Value.GetType() == typeof(Color))
            {
                Color xnaColor = (Color)e.Value;
                System.Drawing.Color systemDrawingColor = System.Drawing.Color.FromArgb((int)xnaColor.PackedValue);

                base.PaintValue(new PaintValueEventArgs(e.Context, systemDrawingColor, e.Graphics, e.Bounds));
            }
            else
            {
                base.PaintValue(e);
            }
        }
    }
}
