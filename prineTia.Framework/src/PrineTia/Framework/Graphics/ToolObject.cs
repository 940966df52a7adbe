using System;
using System.Xml.Serialization;
#region XNA Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
#endregion
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics
{
    /// <summary>
    /// Represents an object used for visual aids.
    /// </summary>
    [XmlSerializable()]
    public abstract class ToolObject : ObjectX
    {
        private BasicEffect _effect;

        // Rendering
        private VertexDeclaration _vertexDeclaration;
        private VertexPositionColor[] _vertices;
        private int[] _indices;

        #region Accessors

        [XmlIgnore()]
        protected VertexPositionColor[] Vertices
        {
            get { return _vertices; }

            set { _vertices = value; }
        }

        [XmlIgnore()]
        protected int[] Indices
        {
            get { return _indices; }

            set { _indices = value; }
        }

        #endregion

        /// <summary>
        /// Tool objects start hidden, so they are drawn only when an object is explicitly made
        /// visible.
        /// </summary>
        public ToolObject()
        {
            // Tool objects should not be seen in the editor
            IsVisible = false;
        }

        public ToolObject(ToolObject toolObject)
            : base(toolObject)
        {
            // Arrays are reference types, so the copy shares the same vertex data as the source.
            // The copy gets its own effect and declaration so each object can unload independently.
            if (toolObject._effect != null)
            {
                _effect = new BasicEffect(toolObject._effect.GraphicsDevice, null);
                _effect.VertexColorEnabled = true;
            }

            if (toolObject._vertexDeclaration != null)
                _vertexDeclaration = new VertexDeclaration(toolObject._vertexDeclaration.GraphicsDevice,
                    VertexPositionColor.VertexElements);
            _vertices = toolObject._vertices;
            _indices = toolObject._indices;
        }

        public override void LoadContent(GraphicsDevice device, ContentManager content)
        {
            base.LoadContent(device, content);

            // Setup basic effect
            _effect = new BasicEffect(device, null);

            _effect.VertexColorEnabled = true;

            // Generically define the vertex declaration for basic color primitives
            _vertexDeclaration = new VertexDeclaration(device, VertexPositionColor.VertexElements);
        }

        public override void UnloadContent()
        {
            base.UnloadContent();

            if (_effect != null)
                _effect.Dispose();

            if (_vertexDeclaration != null)
                _vertexDeclaration.Dispose();
        }

        public override void Draw(GameTime gameTime, GraphicsDevice device, Effect effect)
        {
            base.Draw(gameTime, device, effect);

            // The effect and declaration exist only after LoadContent, so drawing before that
            // throws here.
            if (_vertexDeclaration == null)
                throw new Exception("The tool object must be loaded for it to be drawn");

            // Set the world, view, and projection matrices
            _effect.World = Transformation;
            _effect.View = ParentScene.Camera.ViewMatrix;
            _effect.Projection = ParentScene.Camera.ProjectionMatrix;

            // Begin rendering
            _effect.Begin();

            foreach (EffectPass pass in _effect.CurrentTechnique.Passes)
            {
                pass.Begin();

                device.VertexDeclaration = _vertexDeclaration;

                // Draw the user primitives
                device.DrawUserIndexedPrimitives<VertexPositionColor>(PrimitiveType.LineList, _vertices, 0,
                    _vertices.Length, _indices, 0, _indices.Length / 2);

                pass.End();
            }

            _effect.End();
        }
    }
}
