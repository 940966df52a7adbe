/*
 * A point light with no settings beyond Light's. It only gives itself a default size and bounding
 * box, and builds a small white marker model of six vertices that lie at the ends of three
 * axis-aligned segments crossing at its origin. The marker is half a unit across, matching the
 * bounding box, so the shape drawn and the bounds used for picking or culling agree.
 */
using System.ComponentModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics
{
    [DisplayName("Point Light")]
    [XmlSerializable]
    public class PointLight : Light
    {
        #region Methods
        /// <summary>
        /// Default Constructor
        /// </summary>
        public PointLight()
        {
            // Half a unit across in each axis, which is the same extent as the bounding box from
            // -0.25 to 0.25 below.
            DefaultSize = Vector3.One / 2; // The Default Radius Is Quarter Unit In All Directions
            DefaultBoundingBox = new BoundingBox(-Vector3.One / 4, Vector3.One / 4);
        }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        /// <param name="pointLight">PointLight To Copy The Data From</param>
        public PointLight(PointLight pointLight)
            : base(pointLight)
        {
        }

        /// <summary>
        /// Loads A Wireframe Representative Model For The Point Light
        /// </summary>
        public override void LoadContent(GraphicsDevice device, ContentManager content)
        {
            base.LoadContent(device, content);

            // Set Up The Wireframe Model Of The Point Light
            Vertices = new VertexPositionColor[6];
            // Vertices come in pairs (0,1), (2,3) and (4,5), at the two ends of the Y, X and Z
            // axes, each 0.25 from the origin.
            Vertices[0] = new VertexPositionColor(new Vector3(0.00f, 0.25f, 0.00f), Color.White);
            Vertices[1] = new VertexPositionColor(new Vector3(0.00f, -0.25f, 0.00f), Color.White);
            Vertices[2] = new VertexPositionColor(new Vector3(0.25f, 0.00f, 0.00f), Color.White);
            Vertices[3] = new VertexPositionColor(new Vector3(-0.25f, 0.00f, 0.00f), Color.White);
            Vertices[4] = new VertexPositionColor(new Vector3(0.00f, 0.00f, 0.25f), Color.White);
            Vertices[5] = new VertexPositionColor(new Vector3(0.00f, 0.00f, -0.25f), Color.White);
            // The indices list the six vertices in order; taken two at a time, they join each pair
            // into one 0.5-long segment through the centre.
            Indices = new int[6];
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
