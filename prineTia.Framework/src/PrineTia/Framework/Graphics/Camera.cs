using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using System.Xml.Serialization;
using PrineTia.Framework.Design;
using System.ComponentModel;

namespace PrineTia.Framework.Graphics
{
	/// <summary>
	/// Base class for all camera types that can be placed in the scene.
	/// </summary>
	[XmlSerializable]
	public abstract class Camera : ToolObject
	{
		private Matrix _viewMatrix;
		private Matrix _projectionMatrix;
		private BoundingFrustum _frustum;

		private float _nearClipPlane = 0.1f;
		private float _farClipPlane = 1000.0f;
		private float _fieldOfView = MathHelper.ToRadians(45);

		private Vector3 _right;
		private Vector3 _up;
		private Vector3 _forward;

		/// <summary>
		/// Sets the view matrix for the camera.
		/// </summary>
		protected abstract void SetViewMatrix();

		/// <summary>
		/// Sets the projection matrix for the camera.
		/// </summary>
		/// <param name="viewport">Viewport to use when setting the matrix.</param>
		protected abstract void SetProjectionMatrix(Viewport viewport);

		/// <summary>
		/// Sets the right, up, and forward direction vectors for the camera.
		/// </summary>
		protected abstract void SetDirectionVectors();

		/// <summary>
		/// Gets the view matrix for the camera.
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		public Matrix ViewMatrix
		{
			get
			{
				return _viewMatrix;
			}
			protected set
			{
				_viewMatrix = value;
			}
		}
		
		/// <summary>
		/// Gets the projection matrix for the camera.
		/// </summary>
		[XmlIgnore]
		[Browsable(false)]
		public Matrix ProjectionMatrix
		{
			get
			{
				return _projectionMatrix;
			}
            protected set
            {
                _projectionMatrix = value;
            }
		}

		/// <summary>
		/// Gets the camera's viewing frustum.
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		public BoundingFrustum Frustum
		{
			get
			{
				return _frustum;
			}
		}

		/// <summary>
		/// Gets and sets the depth of the near clipping plane.
		/// <remarks>
		/// <para>The near clipping plane depth defaults to 0.1f.  It must be positive and less
		/// than the far clip plane.</para>
		/// </remarks>
		/// </summary>
		[DisplayName("Near Clipping Plane")]
		[Description("Depth of the near clipping plane.  (0.0f, FarClipPlane)")]
		[Category("Camera")]
		public float NearClipPlane
		{
			get
			{
				return _nearClipPlane;
			}
			set
			{
				// The clamp uses the current far plane, so a near plane at or past it is pulled to
				// 0.001 below it. Set the far plane first when raising both.
				_nearClipPlane = MathHelper.Clamp(value, 0.001f, FarClipPlane - 0.001f);
			}
		}

		/// <summary>
		/// Gets and sets the depth of the far clipping plane.
		/// <remarks>
		/// <para>The far clipping plane defaults to 1000f.  It must be positive and more
		/// than the near clip plane.</para>
		/// </remarks>
		/// </summary>
		[DisplayName("Far Clipping Plane")]
		[Category("Camera")]
		[Description("Depth of the far clipping plane.  (NearClipPlane, 10000]")]
		public float FarClipPlane
		{
			get
			{
				return _farClipPlane;
			}
			set
			{
				// The far plane is capped at 10000 and kept at least 0.001 beyond the near plane.
				_farClipPlane = MathHelper.Clamp(value, NearClipPlane + 0.001f, 10000f);
			}
		}

		/// <summary>
		/// Gets and sets the camera's horizontal field of view.
		/// <remarks>
		/// <para>The field of view property defaults to a radian value of pi / 4, or 45
		/// degrees.  This value must be positive and less than pi. </para>
		/// </remarks>
		/// </summary>
		[Description("Field of view of the camera (in radians).")]
		[Category("Camera")]
		[DisplayName("Field of View")]
		public float FieldOfView
		{
			get
			{
				return _fieldOfView;
			}
			set
			{
				// The field of view is kept strictly between 0 and pi, since the perspective
				// tangent blows up at pi.
				_fieldOfView = MathHelper.Clamp(value, 0.001f, (float)Math.PI -
					0.001f);
			}
		}

		/// <summary>
		/// Gets the right direction vector for the camera.
		/// </summary>
		[XmlIgnore]
		[Browsable(false)]
		public Vector3 Right
		{
			get
			{
				return _right;
			}
			protected set
			{
				_right = value;
			}
		}

		/// <summary>
		/// Gets the up direction vector for the camera.
		/// </summary>
		[XmlIgnore]
		[Browsable(false)]
		public Vector3 Up
		{
			get
			{
				return _up;
			}
			protected set
			{
				_up = value;
			}
		}

		/// <summary>
		/// Gets the forward direction vector for the camera.
		/// </summary>
		[XmlIgnore]
		[Browsable(false)]
		public Vector3 Forward
		{
			get
			{
				return _forward;
			}
            protected set
            {
                _forward = value;
            }
		}

		/// <summary>
		/// Constructs a new camera.
		/// <remarks>
		/// <para>By default, the camera is positioned one unit along the positive z-axis
		/// and turned by pi radians about the y-axis.  The camera is set to non-cullable
		/// by default.</para>
		/// </remarks>
		/// </summary>
		public Camera() : base()
		{
			Position = Vector3.UnitZ;		
			OrientationY = (float)Math.PI;
			IsCullable = false;
			// The subclass override runs before its own constructor body, so it must not rely on
			// fields the subclass has not yet set.
			SetDirectionVectors();
		}

		/// <summary>
		/// Constructs a new camera based on an existing camera.
		/// </summary>
		/// <param name="camera">Camera to base the new camera on</param>
		public Camera(Camera camera) : base(camera)
		{
			_viewMatrix = camera._viewMatrix;
			_projectionMatrix = camera._projectionMatrix;
			// BoundingFrustum is a class, so the copy shares this instance until its next Update
			// replaces it.
			_frustum = camera._frustum;
			_nearClipPlane = camera._nearClipPlane;
			_farClipPlane = camera._farClipPlane;
			_fieldOfView = camera._fieldOfView;
			_right = camera._right;
			_up = camera._up;
			_forward = camera._forward;
		}

		/// <summary>
		/// Loads model content for the camera.
		/// </summary>
		/// <param name="device">Graphics device to use for drawing.</param>
		/// <param name="content">Content manager to use when loading files for use in drawing.</param>
		public override void LoadContent(GraphicsDevice device, ContentManager content)
		{
			base.LoadContent(device, content);

			Vertices = new VertexPositionColor[5];
			Vertices[0] = new VertexPositionColor(new Vector3(0.0f, 0.0f, -0.5f),
				Color.White);
			Vertices[1] = new VertexPositionColor(new Vector3(-0.5f, -0.5f, 0.5f),
				Color.White);
			Vertices[2] = new VertexPositionColor(new Vector3(0.5f, -0.5f, 0.5f),
				Color.White);
			Vertices[3] = new VertexPositionColor(new Vector3(0.5f, 0.5f, 0.5f),
				Color.White);
			Vertices[4] = new VertexPositionColor(new Vector3(-0.5f, 0.5f, 0.5f),
				Color.White);

			// The indices are line pairs: four edges from the apex to the corners, then the four
			// edges of the square base.
			Indices = new int[16];
			Indices[0] = 0;
			Indices[1] = 1;
			Indices[2] = 0;
			Indices[3] = 2;
			Indices[4] = 0;
			Indices[5] = 3;
			Indices[6] = 0;
			Indices[7] = 4;
			Indices[8] = 1;
			Indices[9] = 2;
			Indices[10] = 2;
			Indices[11] = 3;
			Indices[12] = 3;
			Indices[13] = 4;
			Indices[14] = 4;
			Indices[15] = 1;

			SetViewMatrix();
			SetProjectionMatrix(device.Viewport);
			SetDirectionVectors();
			// The view is multiplied before the projection, giving world-to-clip space, which the
			// frustum needs for culling.
			_frustum = new BoundingFrustum(_viewMatrix * _projectionMatrix);
		}

		/// <summary>
		/// Updates the camera's matrices, direction vectors, and viewing frustum.
		/// </summary>
		/// <param name="gameTime">The elapsed time since the last update.</param>
		/// <param name="device">The device to use for output.</param>
		public override void Update(GameTime gameTime, GraphicsDevice device)
		{
			base.Update(gameTime, device);

			SetViewMatrix();
			SetProjectionMatrix(device.Viewport);
			SetDirectionVectors();
			_frustum = new BoundingFrustum(_viewMatrix * _projectionMatrix);
		}

		/// <summary>
		/// Draws the camera.
		/// <remarks>
		/// <para>If the camera is currently the active camera, nothing is drawn, since
		/// the user shouldn't be able to see the camera itself.</para> 
		/// </remarks>
		/// </summary>
		/// <param name="gameTime">Time elapsed since last draw. </param>
		/// <param name="device">Device to use for output.</param>
		/// <param name="effect">Effect to use for drawing.</param>
		public override void Draw(GameTime gameTime, GraphicsDevice device,
			Effect effect)
		{
			// ParentScene must be set. An object drawn after it has been removed from the scene
			// would throw here.
			if (ParentScene.Camera != this)
			{
				base.Draw(gameTime, device, effect);
			}
		}
	}
}
