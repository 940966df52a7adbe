using System;
using System.ComponentModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics
{
    /// <summary>
    /// A hollow sphere drawn as three white circles.
    /// </summary>
    [DisplayName("Bounding Sphere")]
    [XmlSerializable]
    public class Sphere : BoundingVolume
    {
        #region Field Region

        /// <summary>
        /// Each circle uses 32 points, so the step angle of π/16 covers exactly one full turn.
        /// </summary>
        private const int _pointCount = 32;
        private BoundingSphere _boundingSphere;
        private readonly BoundingSphere _defaultBoundingSphere = new BoundingSphere(Vector3.Zero, 1.0f);

        #endregion

        #region Constructor Region

        /// <summary>
        /// Constructor.
        /// </summary>
        public Sphere()
            : base()
        {
            // The unit-radius sphere has a diameter of 2, which matches the default size.
            DefaultSize = Vector3.One * 2.0f;
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="sphere">Sphere to copy from.</param>
        public Sphere(Sphere sphere)
            : base(sphere)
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
            base.LoadContent(device, content);

            double angle = MathHelper.Pi / 16;

            // 96 points to make a 3D sphere.
            Vertices = new VertexPositionColor[96];
            // Three circles of 32 segments, with two indices per segment, give 192 indices.
            Indices = new int[(_pointCount * 3) * 2];

            int i;
            for (i = 0; i < _pointCount; i++)
            {
                Vertices[i] = new VertexPositionColor(new Vector3((float)Math.Cos(angle * i), (float)Math.Sin(angle * i), 0), Color.White);
                Indices[i * 2] = i;
                // The last segment of each loop would point into the next circle; the line after
                // each loop redirects it to the circle's first vertex.
                Indices[i * 2 + 1] = i + 1;
            }
            // This closes the XY circle by joining vertex 31 back to vertex 0.
            Indices[i * 2 - 1] = 0;

            for (; i < (_pointCount * 2); i++)
            {
                // The angle keeps counting past 2π here; since the step evenly divides 2π, the
                // circle still closes.
                Vertices[i] = new VertexPositionColor(new Vector3(0, (float)Math.Sin(angle * i), (float)Math.Cos(angle * i)), Color.White);
                Indices[i * 2] = i;
                Indices[i * 2 + 1] = i + 1;
            }
            // This closes the YZ circle back to vertex 32.
            Indices[i * 2 - 1] = _pointCount;

            for (;i < _pointCount * 3; i++)
            {
                Vertices[i] = new VertexPositionColor(new Vector3((float)Math.Cos(angle * i), 0, (float)Math.Sin(angle * i)), Color.White);
                Indices[i * 2] = i;
                Indices[i * 2 + 1] = i + 1;
            }
            // This closes the XZ circle back to vertex 64.
            Indices[i * 2 - 1] = _pointCount * 2;

            // The sphere is transformed so the first intersection test works before the first
            // Update.
            _boundingSphere = _defaultBoundingSphere.Transform(Transformation);
        }

        /// <summary>
        /// Updates the bounding sphere.
        /// </summary>
        /// <param name="gameTime">GameTime object holding timing information about the game.</param>
        /// <param name="device">GraphicsDevice for rendering.</param>
        public override void Update(GameTime gameTime, GraphicsDevice device)
        {
            base.Update(gameTime, device);

            // The world sphere is recomputed every frame so intersection tests follow any moves or
            // scaling.
            _boundingSphere = _defaultBoundingSphere.Transform(Transformation);
        }

        /// <summary>
        /// Determines if the bounding volume intersects another ObjectX.
        /// </summary>
        /// <param name="testObject">ObjectX to test against.</param>
        /// <returns>True if the object intersects.</returns>
        public override bool Intersects(ObjectX testObject)
        {
            return _boundingSphere.Intersects((testObject).BoundingBox);
        }

        /// <summary>
        /// Determines if the bounding volume contains a given object.
        /// </summary>
        /// <param name="testObject">ObjectX to test against.</param>
        /// <returns>True if the object is contained inside the volue.</returns>
        public override bool Contains(ObjectX testObject)
        {
            // Only full containment counts; a box that only touches the sphere returns false.
            return _boundingSphere.Contains(testObject.BoundingBox) == ContainmentType.Contains;
        }

        #endregion
    }
}
