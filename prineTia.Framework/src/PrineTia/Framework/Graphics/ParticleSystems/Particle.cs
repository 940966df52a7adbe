/*
 * Holds the state of one particle in two parts. The drawable part is position, size, color and
 * orientation, kept in a ParticleVertex struct whose memory layout matches its VertexElement
 * array, so it can be copied into a vertex buffer as is. The simulation part is velocity, age and
 * last position, kept in separate fields so it never reaches the GPU. The public properties read
 * and write straight through to the struct, and Vertex hands out a copy for batching.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace PrineTia.Framework.Graphics.ParticleSystems
{
    /// <summary>
    /// Defines a particle created from a billboarded and batched 3-D point
    /// </summary>
    public class Particle
    {
        #region Inner Structures
        /// <summary>
        /// Defines all the required information for drawing a particle
        /// </summary>
        internal struct ParticleVertex
        {
            /// <summary>
            /// Field order and sizes must match the byte offsets in Elements: Position 0–11, Size
            /// 12–15, Color 16–31 and Orientation 32–47, so each vertex is 48 bytes. Reordering or
            /// resizing a field means changing those offsets too.
            /// </summary>
            public Vector3 Position;
            public float Size;
            public Vector4 Color;
            /// <summary>
            /// Sent to the shader as the second color usage (index 1), after the real color at
            /// index 0.
            /// </summary>
            public Vector4 Orientation;

            /// <summary>
            /// Elements describing the vertex declaration, i.e. the interleaving of vertex data in memory
            /// </summary>
            public static VertexElement[] Elements = new VertexElement[]
            {
                new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Position, 0),
                new VertexElement(0, 12, VertexElementFormat.Single, VertexElementMethod.Default, VertexElementUsage.PointSize, 0),
                new VertexElement(0, 16, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.Color, 0),
                new VertexElement(0, 32, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.Color, 1),
            };
        }
        #endregion

        #region Attributes
        ParticleVertex _vertex;
        Vector3 _velocity = Vector3.Zero;

        float _age = 0.0f;
        Vector3 _lastPosition = Vector3.Zero;
        #endregion

        #region Properties
        /// <summary>
        /// Vertex data of the particle
        /// </summary>
        internal ParticleVertex Vertex
        {
            // The struct is returned by value, so changes made to the result are lost; edits must
            // go through the properties below.
            get { return _vertex; }
        }

        public Vector3 Position
        {
            get { return _vertex.Position; }
            set { _vertex.Position = value; }
        }
        public float Size
        {
            get { return _vertex.Size; }
            set { _vertex.Size = value; }
        }
        public Vector4 Color
        {
            get { return _vertex.Color; }
            set { _vertex.Color = value; }
        }
        public float Orientation
        {
            get { return _vertex.Orientation.X; }
            // The single value is written into all four components, and the getter reads back X.
            set { _vertex.Orientation = new Vector4(value); }
        }
        public Vector3 Velocity
        {
            get { return _velocity; }
            set { _velocity = value; }
        }
        public float Age
        {
            get { return _age; }
            set { _age = value; }
        }
        public Vector3 LastPosition
        {
            get { return _lastPosition; }
            set { _lastPosition = value; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Default Constructor
        /// </summary>
        public Particle()
        {
            // Defaults: size 0.5, opaque white, zero orientation.
            _vertex.Position = Vector3.Zero;
            _vertex.Size = 0.5f;
            _vertex.Color = Vector4.One;
            _vertex.Orientation = new Vector4(0);
        }
        #endregion
    }
}
