using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics.RenderPasses
{
	/// <summary>
	/// The RenderPass defines the behavior of a render pass, which encapsulates
	/// all the functionallity of applying an effect to an entire scene (or a portion
	/// of a scene).
	/// </summary>
	[XmlSerializable]
	public abstract class RenderPass
	{
		//private variables
		private Point _resolution = Point.Zero;

		private RenderTarget2D _previousRenderTarget;
		private RenderTarget2D _renderTarget;
		private Effect _effect;

		private VertexPositionTexture[] _vertices;
		private int[] _indices;
		private VertexDeclaration _vertexDeclaration;
		private GraphicsDevice _device;
		
		[DisplayName("Resolution")]
		[Category("General")]
		[Description("Resolution of the render targets used or Point.Zero to use the resolution of the viewport.")]
		public Point Resolution
		{
			get { return _resolution; }
			set { _resolution = value; }
		}

		[XmlIgnore]
		[Browsable(false)]
		public RenderTarget2D PreviousRenderTarget
		{
			get { return _previousRenderTarget; }
			set { _previousRenderTarget = value; }
		}
		[XmlIgnore]
		[Browsable(false)]
		public RenderTarget2D RenderTarget
		{
			get { return _renderTarget; }
			protected set { _renderTarget = value; }
		}

		[XmlIgnore]
		[Browsable(false)]
		protected Effect Effect
		{
			get { return _effect; }
			set { _effect = value; }
		}

		/// <summary>
		/// Does all the work necessary to allow this render pass to render.
		/// </summary>
		public virtual void LoadContent(GraphicsDevice device, ContentManager content)
		{
			_device = device;
			// Removing the handler before adding it keeps a repeated LoadContent call from
			// subscribing twice, which would otherwise run OnResize twice on every device reset.
			device.DeviceReset -= OnDeviceReset;
			device.DeviceReset += OnDeviceReset;
			// Calling OnResize here builds the size-dependent resources right away instead of
			// waiting for the first device reset.
			OnResize(device);
		}
		/// <summary>
		/// Unloads resources for this render pass.
		/// </summary>
		public virtual void UnloadContent()
		{
			if (_renderTarget != null)
			{
				_renderTarget.Dispose();
			}
			if (_effect != null)
			{
				_effect = null;
			}
			if (_vertexDeclaration != null)
			{
				_vertexDeclaration.Dispose();
			}
			if (_device != null)
			{
				_device.DeviceReset -= OnDeviceReset;
			}
		}

		/// <summary>
		/// Handles device reset.
		/// </summary>
		private void OnDeviceReset(object device, EventArgs e)
		{
			// The sender is cast to GraphicsDevice; if the sender is some other type, OnResize
			// receives null.
			OnResize(device as GraphicsDevice);
		}
		/// <summary>
		/// Handles resizing of the device.
		/// </summary>
		public virtual void OnResize(GraphicsDevice device)
		{
			// The base class only releases its own target. Derived passes override this method to
			// create new targets at the current size and must call the base first.
			if (_renderTarget != null)
			{
				_renderTarget.Dispose();
			}
		}

		/// <summary>
		/// Begin drawing a scene through this render pass.
		/// </summary>
		public virtual void Begin(GraphicsDevice device, Scene scene)
		{
		}
		/// <summary>
		/// Handles drawing all the objects into a render target.
		/// </summary>
		public virtual void DrawObjects(
			GameTime gameTime,
			GraphicsDevice device,
			List<ObjectX> visibleObjectList,
			Dictionary<string, ObjectX> nonCullableObjectList,
			List<DepthSortEntry> depthSortedObjectList)
		{
			//draw regular objects
			foreach (var obj in visibleObjectList)
			{
				if (obj.IsVisible && !obj.IsDepthSorted)
				{
					obj.Draw(gameTime, device, null);
				}
			}
			//draw nonculled objects
			foreach (var obj in nonCullableObjectList.Values)
			{
				if (obj.IsVisible && !obj.IsDepthSorted)
				{
					obj.Draw(gameTime, device, null);
				}
			}

			//draw depth sorted objects
			foreach (var obj in depthSortedObjectList)
			{
				if (obj.Object.IsVisible)
				{
					obj.Object.Draw(gameTime, device, null);
				}
			}
		}
		/// <summary>
		/// End drawing a scene through this rende pass.
		/// </summary>
		public virtual void End(GraphicsDevice device)
		{
			device.SetRenderTarget(0, (RenderTarget2D)null);
		}

		/// <summary>
		/// Loads a fullscreen quad and helper stuff for drawing a quad onto the backbuffer.
		/// </summary>
		protected void LoadFullscreenQuad(GraphicsDevice device, Point subdivisions)
		{
			Point numVerts = new Point(subdivisions.X + 1, subdivisions.Y + 1);
			// Half a texel of the destination size is added to every texture coordinate. At
			// 800x600 the offset is (0.000625, 0.000833).
			Vector2 halfPixel = new Vector2(0.5f / GetWidth(device), 0.5f / GetHeight(device));

			_vertices = new VertexPositionTexture[numVerts.X * numVerts.Y];
			for (int x = 0; x < subdivisions.X + 1; x++)
			{
				for (int y = 0; y < subdivisions.Y + 1; y++)
				{
					// Vertices are stored column by column, so the index is y + x * numVerts.Y.
					// Positions span -1 to 1 in clip space, and V is flipped so that y = 0 maps to
					// the bottom of the texture.
					_vertices[y + x * numVerts.Y] = new VertexPositionTexture(
						new Vector3(-1f + (2f / subdivisions.X) * x, -1f + (2f / subdivisions.Y) * y, 0f),
						new Vector2((1f / subdivisions.X) * x + halfPixel.X, 1f - (1f / subdivisions.Y) * y + halfPixel.Y));
				}
			}

			int indexCounter = 0;
			// Each grid cell produces two triangles of three indices. A 4x4 grid therefore needs
			// 96 indices.
			_indices = new int[subdivisions.X * subdivisions.Y * 2 * 3];
			for (int y = 0; y < subdivisions.Y; y++)
			{
				for (int x = 0; x < subdivisions.X; x++)
				{
					// This uses numVerts.Y as the stride to match the column-by-column vertex
					// layout. Adding 1 steps along y, and adding numVerts.Y steps along x.
					int vertexIndex = x + y * numVerts.Y;
					_indices[indexCounter++] = vertexIndex;
					_indices[indexCounter++] = vertexIndex + 1;
					_indices[indexCounter++] = vertexIndex + numVerts.Y + 1;
				}
			}
			for (int y = 0; y < subdivisions.Y; y++)
			{
				for (int x = 0; x < subdivisions.X; x++)
				{
					int vertexIndex = x + y * numVerts.Y;
					_indices[indexCounter++] = vertexIndex;
					_indices[indexCounter++] = vertexIndex + numVerts.Y + 1;
					_indices[indexCounter++] = vertexIndex + numVerts.Y;
				}
			}

			if (_vertexDeclaration != null)
			{
				_vertexDeclaration.Dispose();
			}
			_vertexDeclaration = new VertexDeclaration(device, VertexPositionTexture.VertexElements);
		}
		/// <summary>
		/// Draws a fullscreen quad.
		/// </summary>
		protected void DrawFullScreenQuad(GraphicsDevice device)
		{
			// The fill mode is forced to Solid, presumably so that a wireframe setting cannot
			// leave gaps in the quad. The original mode is restored after the draw.
			FillMode origFillMode = device.RenderState.FillMode;
			device.RenderState.FillMode = FillMode.Solid;
			device.VertexDeclaration = _vertexDeclaration;
			device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList,
				_vertices, 0, _vertices.Length, _indices, 0, _indices.Length / 3);
			device.RenderState.FillMode = origFillMode;
		}

		/// <summary>
		/// Returns the width of the destination render target.
		/// </summary>
		protected int GetWidth(GraphicsDevice device)
		{
			// A zero component means "follow the viewport", so each axis can be fixed or automatic
			// on its own.
			return (_resolution.X == 0) ? device.Viewport.Width : _resolution.X;
		}
		/// <summary>
		/// Returns the height of the destination render target.
		/// </summary>
		protected int GetHeight(GraphicsDevice device)
		{
			return (_resolution.Y == 0) ? device.Viewport.Height : _resolution.Y;
		}

		/// <summary>
		/// String method.
		/// </summary>
		public override string ToString()
		{
			return DesignHelper.GetDisplayName(this.GetType());
		}
	}
}
