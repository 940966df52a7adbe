/*
 * Builds a flat line grid of one-unit squares, centred on the origin in the XZ plane, for snapping
 * objects in the design view. Setting Squares updates the default size and bounding box.
 * LoadContent turns the square counts into a vertex list in which each consecutive pair is one
 * line, plus a matching index list.
 */
using Xna = Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics
{
    /// <summary>
    /// The grid is displayed in the design view and can be used for snapping objects into location.
    /// </summary>
    [XmlSerializable]
    public class Grid : ToolObject
    {
        private Xna.Point _squares = new Xna.Point(10, 10);

        public Xna.Point Squares
        {
            get { return _squares; }
            set 
            { 
                _squares = value;
                // The default 10 x 10 gives a DefaultSize of (10, 1, 10) and a box from (-5, 0,
                // -5) to (5, 0, 5), with zero height.
                DefaultSize = new Xna.Vector3(_squares.X, 1.0f, _squares.Y);
                DefaultBoundingBox = new Xna.BoundingBox(new Xna.Vector3(-(_squares.X / 2.0f), 0.0f, -(_squares.Y / 2.0f)), new Xna.Vector3(_squares.X / 2.0f, 0.0f, _squares.Y / 2.0f));
            }
        }

        public Grid()
            : base()
        {
            // Assigning the field to its own property runs the setter, so the default size and
            // bounding box exist from construction.
            this.Squares = _squares;
        }

        public Grid(Grid grid)
            : base(grid)
        {
            _squares = grid._squares;
        }

        public override void LoadContent(GraphicsDevice device, ContentManager content)
        {
            base.LoadContent(device, content);

            // Total number of vertices
            int length = (_squares.X + 1) * 2 + (_squares.Y + 1) * 2;

            // Initialize an array to hold the vertices
            Vertices = new VertexPositionColor[length];

            // Set the vertices for the X direction lines of the square
            int row = 0;

            // Each of the (Y + 1) X-direction lines and (X + 1) Z-direction lines takes two
            // vertices, so 10 x 10 squares need 22 + 22 = 44. The X-direction lines come first at
            // z = -Z/2 + i; for 10 x 10 the first runs from (-5, 0, -5) to (5, 0, -5).
            for (int i = 0; i < (_squares.Y + 1); i++)
            {
                Vertices[row] = new VertexPositionColor(new Xna.Vector3(-DefaultSize.X / 2.0f, 0, -DefaultSize.Z / 2.0f + i * 1.0f), Xna.Graphics.Color.White);
                Vertices[row + 1] = new VertexPositionColor(new Xna.Vector3(DefaultSize.X / 2.0f, 0, -DefaultSize.Z / 2.0f + i * 1.0f), Xna.Graphics.Color.White);

                row = row + 2;
            }

            // Set the vertices for the Z direction lines of the square
            int column = 0;

            for (int j = 0; j < _squares.X + 1; j++)
            {
                // The Z-direction lines start after the 2 * (Y + 1) slots used by the X-direction
                // lines, one per column boundary at x = -X/2 + j.
                Vertices[column + (_squares.Y + 1) * 2] = new VertexPositionColor(new Xna.Vector3(-DefaultSize.X / 2.0f + j * 1.0f, 0, -DefaultSize.Z / 2.0f), Xna.Graphics.Color.White);
                Vertices[column + (_squares.Y + 1) * 2 + 1] = new VertexPositionColor(new Xna.Vector3(-DefaultSize.X / 2.0f + j * 1.0f, 0, DefaultSize.Z / 2.0f), Xna.Graphics.Color.White);

                column = column + 2;
            }

            // Initialize an array to hold the indices
            int lenghtIndices = (_squares.X + 1) * 2 + (_squares.Y + 1) * 2;

            // The indices are just 0 to length-1, so the vertex order above, taken in pairs,
            // defines the segments.
            Indices = new int[lenghtIndices];

            for (int i = 0; i < lenghtIndices; i++)
            {
                Indices[i] = i;
            }
        }
    }
}
