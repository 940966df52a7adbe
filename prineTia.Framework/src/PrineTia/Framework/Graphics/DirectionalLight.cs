using System;
using System.ComponentModel;
using System.Windows.Forms.Design;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics
{
    /// <summary>
    /// Directional lights are lights where the direction of the light is the same at all points in space.
    /// </summary>
    [DisplayName("Directional Light")]
    [XmlSerializable]
    public class DirectionalLight : Light
    {
        #region Field Region

        #region View Space Fields

        /// <summary>
        /// Estimated ViewProjection (Projection x View) of the directional light.
        /// Used when rendering depth of non-directional lit objects for use in shadow
        /// mapping.
        /// </summary>
        private Matrix _viewProjectionMatrix = Matrix.Identity;

        /// <summary>
        /// The direction the directional light is facing.
        /// </summary>
        private Vector3 _direction = Vector3.Zero;

        #endregion

        /// <summary>
        /// Distance the viewpoint should be from the position.  The viewproject is located at
        /// Position - (Direction * ViewpointDistance);
        /// </summary>
        private float _viewpointDistance = 20.0f;

        #endregion

        #region Property Region

        /// <summary>
        /// The falloff of the light.  Gets or sets a value in the range [0.0f, 1.0f].
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public new float Falloff
        {
            // A directional light has no attenuation, so the getter always returns 0 and any
            // assigned value is replaced by 0.
            get { return 0.0f; }
            set { base.Falloff = 0.0f; }
        }

        /// <summary>
        /// The range or falloff distance of the light.  1000000 is returned and setting has no effect.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public new float Range
        {
            // The range is fixed at 1000000 so the light reaches every object; assigned values are
            // ignored.
            get { return 1000000; }
            set { base.Range = 1000000; }
        }

        /// <summary>
        /// Matrix that is useful for creating shadow maps from the directional lights point of view.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public Matrix ViewProjectionMatrix
        {
            get { return _viewProjectionMatrix; }
        }

        /// <summary>
        /// Distance the light viewpoint will be away from the position when creating a shadow map.
        /// </summary>
        [Category("Light")]
        [DisplayName("Viewpoint Distance")]
        [Description("Distance the light viewpoint will be away from the position when creating a shadow map.")]
        public float ViewpointDistance
        {
            get { return _viewpointDistance; }
            set { _viewpointDistance = value; }
        }

        #endregion

        #region Constructor Region

        /// <summary>
        /// Constructor.
        /// Also sets values in the light saying the light can not be culled, the falloff is 0.0f and the
        /// range is set to 1000000.
        /// </summary>
        public DirectionalLight()
            : base()
        {
            // The default size and bounding box match the arrow marker built in LoadContent, which
            // is 0.25 wide and 0.5 long.
            DefaultSize = new Vector3(0.25f, 0.25f, 0.5f);
            DefaultBoundingBox = new BoundingBox(new Vector3(-0.125f, -0.125f, -0.25f), new Vector3(0.125f, 0.125f, 0.25f));
            // This light affects the whole scene, so it is excluded from culling.
            IsCullable = false;
            base.Falloff = 0.0f;
            base.Range = 1000000f;
        }

        /// <summary>
        /// Copy Constructor.  Copies another DirectionalLight.
        /// </summary>
        /// <param name="directionalLight">The DirectionalLight to copy.</param>
        public DirectionalLight(DirectionalLight directionalLight)
            : base(directionalLight)
        {
            _viewpointDistance = directionalLight._viewpointDistance;
            _direction = directionalLight._direction;
            // When copied outside a scene, ParentScene is null and the matrix remains identity
            // until the light is loaded or updated.
            SetViewProjectionMatrix();
        }

        /// <summary>
        /// Sets the view projection matrix for the light.
        /// </summary>
        internal void SetViewProjectionMatrix()
        {
            // AbsolutePosition depends on the parent scene, so the matrix is left unchanged until
            // the light belongs to one.
            if (ParentScene == null) { return; }

            // The eye is placed behind the light's position along its direction; for example,
            // direction (0,0,1) with distance 20 puts the eye 20 units toward -Z.
            Vector3 viewPoint = AbsolutePosition + (-_direction * _viewpointDistance);
            Vector3 up = Math.Abs(Vector3.Dot(_direction, Vector3.Up)) > 0.999f ? Vector3.Forward : Vector3.Up;
            _viewProjectionMatrix = Matrix.CreateLookAt(viewPoint, AbsolutePosition, up);
            // A 45° square frustum from 1 to 1000 is used; this is an approximation, not a fit to
            // the scene bounds.
            _viewProjectionMatrix *= Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, 1.0f, 1.0f, 1000.0f);
        }

        #endregion

        #region Method Region

        /// <summary>
        /// Draws a marker so the user can see where the directional light is pointing.
        /// </summary>
        /// <param name="device">GraphicsDevice for rendering.</param>
        /// <param name="content">ContentManager for loading resources.</param>
        public override void LoadContent(GraphicsDevice device, ContentManager content)
        {
            base.LoadContent(device, content);
            // The matrix is rebuilt here because the light may have been added to a scene after
            // construction.
            SetViewProjectionMatrix();

            // Marker geometry: a shaft along Z plus four spokes meeting at vertex 1, forming the
            // arrowhead at +Z.
            Vertices = new VertexPositionColor[6];

            Vertices[0] = new VertexPositionColor(new Vector3(0.0f, 0.0f, -0.25f), Color.White);
            Vertices[1] = new VertexPositionColor(new Vector3(0.0f, 0.0f, 0.25f), Color.White);

            Vertices[2] = new VertexPositionColor(new Vector3(0.0f, -0.125f, 0.125f), Color.White);
            Vertices[3] = new VertexPositionColor(new Vector3(0.0f, 0.125f, 0.125f), Color.White);
            Vertices[4] = new VertexPositionColor(new Vector3(-0.125f, 0.0f, 0.125f), Color.White);
            Vertices[5] = new VertexPositionColor(new Vector3(0.125f, 0.0f, 0.125f), Color.White);

            // Ten indices form five line segments, one index pair per line.
            Indices = new int[10];

            Indices[0] = 0;
            Indices[1] = 1;

            Indices[2] = 1;
            Indices[3] = 2;
            Indices[4] = 1;
            Indices[5] = 3;
            Indices[6] = 1;
            Indices[7] = 4;
            Indices[8] = 1;
            Indices[9] = 5;
        }

        /// <summary>
        /// Updates the object's state.
        /// </summary>
        /// <param name="gameTime">GameTime object holding timing information about the game.</param>
        public override void Update(GameTime gameTime, GraphicsDevice device)
        {
            base.Update(gameTime, device);

            // Automatically determine the direction the directional light is facing.
            _direction = Vector3.Transform(Vector3.UnitZ,
                Matrix.CreateRotationZ(Orientation.Z) *
                Matrix.CreateRotationY(Orientation.Y) *
                Matrix.CreateRotationX(Orientation.X));
            // Direction is derived each frame from Orientation, so it must be computed before the
            // view-projection matrix is rebuilt.
            _direction.Normalize();

            // Set view projection matrix.
            SetViewProjectionMatrix();
        } // End Method Update

        /// <summary>
        /// Assigns parameters in the light effect.
        /// </summary>
        /// <param name="lightParameter">The effect parameter containing the structure to assign light parameters.</param>
        public override void Assign(EffectParameter lightParameter)
        {
            base.Assign(lightParameter);
            // The light is sent to the shader as a point 100000 units away opposite its direction,
            // so its rays are almost parallel; w = 1 marks this value as a position.
            lightParameter.StructureMembers["position"].SetValue(new Vector4(-_direction * 100000, 1));
        } // End Method Assign

        #endregion
    }
}
