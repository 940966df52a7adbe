/*
 * Renders shadow-casting objects from a named directional light into a square single-channel
 * render target. In End it publishes that map, the bias, a texture-adjacency matrix and the
 * light's view-projection to EffectManager for later passes. Every override returns at once unless
 * the detail level is High. OnResize must run before Begin because it creates the target and depth
 * buffer; each frame, Begin, DrawObjects and End then run in that order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics.RenderPasses
{
	[DisplayName("Shadow Render Pass")]
	[XmlSerializable]
	public class ShadowRenderPass : RenderPass
	{
		#region Fields

		/// <summary>
		/// Cache for the lookup of _lightName, cleared whenever the name changes so that the next
		/// Begin resolves it again.
		/// </summary>
		private DirectionalLight _light = null;
		private string _lightName = null;

		private DepthStencilBuffer _depthBuffer;
		private DepthStencilBuffer _oldDepthBuffer;

		#endregion

		#region Properties

		/// <summary>
		/// The converter offers, as choices, the names of DirectionalLight objects in the owning
		/// scene.
		/// </summary>
		[ReadOnly(true)]
		[Description("Name of the light to calculate shadows for.")]
		[TypeConverter(typeof(ObjectXConverter<DirectionalLight>))]
		[Category("Shadow")]
		[DisplayName("Light")]
		public string LightName
		{
			get { return _lightName; }
			set
			{
				_lightName = value;
				_light = null;
			}
		}

		[DisplayName("Shadow Bias")]
		[Category("Shadow")]
		[Description("Bias of the shadow test.  Increase if self shadowing artifacts appear.  [0.0f, 1.0f]")]
		public float ShadowBias
		{
			get { return _shadowBias; }
			set { _shadowBias = MathHelper.Clamp(value, 0.0f, 1.0f); }
		}
		private float _shadowBias = 0.01f;

		private Matrix _textureAdjacency = Matrix.Identity;

		#endregion

		public ShadowRenderPass()
		{
			// Default map size. OnResize sizes both sides of the targets from GetWidth.
			Resolution = new Point(1024, 1024);
		}

		public override void LoadContent(GraphicsDevice device, ContentManager content)
		{
			if (EffectManager.DetailLevel != EffectManager.DetailLevels.High)
				return;

			base.LoadContent(device, content);

			// Load the effect.
			try
			{
				Effect = content.Load<Effect>(@"Shaders\ShadowMap");
			}
			catch (Exception exc)
			{
				throw new Exception("The shadow map effect could not be loaded.", exc);
			}
		}

		public override void UnloadContent()
		{
			if (EffectManager.DetailLevel != EffectManager.DetailLevels.High)
				return;
			
			base.UnloadContent();

			if (_depthBuffer != null)
				_depthBuffer.Dispose();
		}

		public override void OnResize(GraphicsDevice device)
		{
			if (EffectManager.DetailLevel != EffectManager.DetailLevels.High)
				return;
			
			base.OnResize(device);

			// Dispose of old render targets.
			if (_depthBuffer != null)
				_depthBuffer.Dispose();
			
			// Create new render targets.
			RenderTarget = new RenderTarget2D(device, GetWidth(device), GetWidth(device), 1, SurfaceFormat.Single);
			_depthBuffer = new DepthStencilBuffer(device, GetWidth(device), GetWidth(device), DepthFormat.Depth24Stencil8);

			// For a 1024 map, halfPixel is 0.5 + 0.5/1024 = 0.50048828125.
			float halfPixel = 0.5f + (0.5f / GetWidth(device));
			// Maps clip-space x and y in [-1, 1] to texture coordinates in [0, 1], with y flipped
			// and a half-texel offset: x = -1 gives -0.5 + 0.5005 ≈ 0.0005. The row-vector layout
			// puts the translation in the last row.
			_textureAdjacency = new Matrix(0.5f, 0.0f, 0.0f, 0.0f, 
											0.0f, -0.5f, 0.0f, 0.0f, 
											0.0f, 0.0f, 1.0f, 0.0f, 
											halfPixel, halfPixel, 0.0f, 1.0f);
		}

		public override void Begin(GraphicsDevice device, Scene scene)
		{
			if (EffectManager.DetailLevel != EffectManager.DetailLevels.High)
				return;
			
			base.Begin(device, scene);

			// Saved so that End can put the device's depth buffer back.
			_oldDepthBuffer = device.DepthStencilBuffer;

			// Set new render target.
			device.SetRenderTarget(0, RenderTarget);
			device.DepthStencilBuffer = _depthBuffer;

			// White clears the single-channel target to 1 wherever no caster is drawn.
			device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.White, 1.0f, 0);

			// Find the light.
			if (_lightName != null && _light == null)
			{
				// If the object is not a DirectionalLight, the cast yields null and the cache
				// stays empty, so the lookup is tried again on each Begin.
				_light = scene.GetObject(_lightName) as DirectionalLight;
			}

			if (_light != null)
			{
				Effect.Parameters["lightViewProjection"].SetValue(_light.ViewProjectionMatrix);
			}
		}

		public override void DrawObjects(GameTime gameTime, GraphicsDevice device, List<ObjectX> visibleObjectList, Dictionary<string, ObjectX> nonCullableObjectList, List<DepthSortEntry> depthSortedObjectList)
		{
			if (EffectManager.DetailLevel != EffectManager.DetailLevels.High)
				return;
			
			// Draw visible objects.
			foreach (ObjectX obj in visibleObjectList)
			{
				// Depth-sorted objects are skipped here and left to the third loop, which draws
				// from its own list.
				if (obj.IsVisible && !obj.IsDepthSorted && obj.IsShadowCasting)
					obj.Draw(gameTime, device, Effect);
			}

			// Draw non-cullable objects.
			foreach (ObjectX obj in nonCullableObjectList.Values)
			{
				if (obj.IsVisible && !obj.IsDepthSorted && obj.IsShadowCasting)
					obj.Draw(gameTime, device, Effect);
			}

			// Draw depth sorted objects.
			foreach (DepthSortEntry entry in depthSortedObjectList)
			{
				if (entry.Object.IsVisible && entry.Object.IsShadowCasting)
					entry.Object.Draw(gameTime, device, Effect);
			}
		}

		public override void End(GraphicsDevice device)
		{
			if (EffectManager.DetailLevel != EffectManager.DetailLevels.High)
				return;
			
			base.End(device);

			EffectManager.ShadowBias = _shadowBias;
			// A soft shadow pass whose End runs later sets this back to true.
			EffectManager.IsSoftShadowEnabled = false;
			EffectManager.TextureAdjacency = _textureAdjacency;
			// The light's matrix is published only when a light name has resolved to a
			// DirectionalLight.
			if (_light != null)
				EffectManager.LightViewProjection = _light.ViewProjectionMatrix;
			// The soft shadow pass reads this map's width, along with the bias, the adjacency
			// matrix and the light matrix, in its Begin, so this End must run first.
			EffectManager.ShadowMap = RenderTarget.GetTexture();

			device.DepthStencilBuffer = _oldDepthBuffer;
		}
	}
}
