using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics
{
    /// <summary>
    /// Displays three axis lines.  Red - X, Green - Y, Blue - Z.
    /// </summary>
    [XmlSerializable]
    public class AxisLines : ToolObject
    {
        #region Constructor Region

        /// <summary>
        /// Constructor.
        /// </summary>
        public AxisLines()
            : base()
        {
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="axisLines">AxisLines object to copy.</param>
        public AxisLines(AxisLines axisLines)
            : base(axisLines)
        {
        }

        #endregion

        #region Method Region

        /// <summary>
        /// Loads the vertices and indices needed to present the object on the screen.
        /// </summary>
        /// <param name="device">GraphicsDevice for rendering.</param>
        /// <param name="content">ContentManager for loading resources.</param>
        public override void LoadContent(GraphicsDevice device, ContentManager content)
        {
            // Each axis gets its own origin vertex so every line keeps a single solid color
            // instead of sharing colored vertices.
            base.LoadContent(device, content);
            
            // Create the line graphics.
            Vertices = new VertexPositionColor[6];

            // Each axis is one unit long in local space, so the object's scale sets the drawn
            // length.
            Vertices[0] = new VertexPositionColor(new Vector3(0, 0, 0), Color.Red);
            Vertices[1] = new VertexPositionColor(new Vector3(1, 0, 0), Color.Red);

            Vertices[2] = new VertexPositionColor(new Vector3(0, 0, 0), Color.Green);
            Vertices[3] = new VertexPositionColor(new Vector3(0, 1, 0), Color.Green);

            Vertices[4] = new VertexPositionColor(new Vector3(0, 0, 0), Color.Blue);
            Vertices[5] = new VertexPositionColor(new Vector3(0, 0, 1), Color.Blue);

            // Create indices for the lines.
            Indices = new int[6];

            // The index pairs form three separate line segments: X, Y and Z.
            Indices[0] = 0;
            Indices[1] = 1;

            Indices[2] = 2;
            Indices[3] = 3;

            Indices[4] = 4;
            Indices[5] = 5;
        }

        #endregion
    }
}
