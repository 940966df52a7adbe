/*
 * Builds a screen-sized shadow term and blurs it. DrawObjects draws shadow casters into
 * _shadowTermRenderTarget with the light's shadow map bound, then blurs the result horizontally
 * into _hBlurRenderTarget and vertically into RenderTarget. End replaces EffectManager.ShadowMap
 * with the blurred result and turns soft shadows on. Begin reads the light matrix, the adjacency
 * matrix, the bias and the shadow map that a shadow pass's End publishes, so that pass must finish
 * first. Every override returns at once unless the detail level is High, and OnResize must run
 * before Begin to create the targets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics.RenderPasses
{
	[DisplayName("Soft Shadow Render Pass")]
	[XmlSerializable]
	public class SoftShadowRenderPass : RenderPass
	{
		#region Fields

		/// <summary>
		/// Both intermediates share the screen size and Single format with RenderTarget, which ends
		/// up holding the vertically blurred term.
		/// </summary>
		private RenderTarget2D _shadowTermRenderTarget;
		private RenderTarget2D _hBlurRenderTarget;

		private DepthStencilBuffer _depthBuffer;

		/// <summary>
		/// The device depth buffer, saved in Begin and restored in End.
		/// </summary>
		private DepthStencilBuffer _oldDepthBuffer;

		#endregion

		#region Properties

		[DisplayName("Softness")]
		[Description("Softness of the shadows.  [0.0f, 10.0f]")]
		[Category("Shadow")]
		public float Softness
		{
			get { return _softness; }
			set { _softness = MathHelper.Clamp(value, 0.0f, 10.0f); }
		}
		private float _softness = 3.0f;
		
		#endregion

		public override void LoadContent(GraphicsDevice device, ContentManager content)
		{
			if (EffectManager.DetailLevel != EffectManager.DetailLevels.High)
				return;
			
			base.LoadContent(device, content);

			// Load the effect.
			try
			{
				Effect = content.Load<Effect>(@"Shaders\SoftShadow");
			}
			catch (Exception exc)
			{
				throw new Exception("The soft shadow effect could not be loaded.", exc);
			}
		}

		public override void UnloadContent()
		{
			if (EffectManager.DetailLevel != EffectManager.DetailLevels.High)
				return;
			
			base.UnloadContent();

			// Dispose of old render targets.
			if (_shadowTermRenderTarget != null)
				_shadowTermRenderTarget.Dispose();
			if (_hBlurRenderTarget != null)
				_hBlurRenderTarget.Dispose();
			if (_depthBuffer != null)
				_depthBuffer.Dispose();
		}

		public override void OnResize(GraphicsDevice device)
		{
			if (EffectManager.DetailLevel != EffectManager.DetailLevels.High)
				return;
			
			base.OnResize(device);

			// Dispose of old render targets.
			if (_shadowTermRenderTarget != null)
				_shadowTermRenderTarget.Dispose();
			if (_hBlurRenderTarget != null)
				_hBlurRenderTarget.Dispose();
			if (_depthBuffer != null)
				_depthBuffer.Dispose();

			// Create new render targets.
			_shadowTermRenderTarget = new RenderTarget2D(device, GetWidth(device), GetHeight(device), 1, SurfaceFormat.Single);
			_hBlurRenderTarget = new RenderTarget2D(device, GetWidth(device), GetHeight(device), 1, SurfaceFormat.Single);
			RenderTarget = new RenderTarget2D(device, GetWidth(device), GetHeight(device), 1, SurfaceFormat.Single);
			// A separate depth buffer at screen size, so casters are depth-tested while the shadow
			// term is drawn.
			_depthBuffer = new DepthStencilBuffer(device, GetWidth(device), GetHeight(device), DepthFormat.Depth24Stencil8);

			// Load the fullscreen quad.
			LoadFullscreenQuad(device, new Point(4, 4));
		}

		public override void Begin(GraphicsDevice device, Scene scene)
		{
			if (EffectManager.DetailLevel != EffectManager.DetailLevels.High)
				return;
			
			base.Begin(device, scene);

			_oldDepthBuffer = device.DepthStencilBuffer;

			// Setup effect parameters.
			Effect.Parameters["viewProjection"].SetValue(scene.Camera.ViewMatrix * scene.Camera.ProjectionMatrix);
			// Row-vector order applies the light's view-projection first and the adjacency matrix
			// second, which carries positions into the shadow map's [0, 1] texture space.
			Effect.Parameters["shadowMapMatrix"].SetValue(EffectManager.LightViewProjection * EffectManager.TextureAdjacency);
			// One texel of the shadow map: 1/1024 ≈ 0.00098 for a 1024 map.
			Effect.Parameters["shadowTexelSize"].SetValue(1.0f / EffectManager.ShadowMap.Width);
			// Blur step in screen texture units, scaled by Softness: 3 / 1280 ≈ 0.00234 at the
			// default softness on a 1280-wide target. Softness 0 gives a zero step.
			Effect.Parameters["screenTexelSize"].SetValue(_softness / GetWidth(device));
			Effect.Parameters["shadowBias"].SetValue(EffectManager.ShadowBias);
		}

		public override void DrawObjects(GameTime gameTime, GraphicsDevice device, List<ObjectX> visibleObjectList, Dictionary<string, ObjectX> nonCullableObjectList, List<DepthSortEntry> depthSortedObjectList)
		{
			if (EffectManager.DetailLevel != EffectManager.DetailLevels.High)
				return;
			
			// Set new render target.
			device.SetRenderTarget(0, _shadowTermRenderTarget);
			// The target and depth buffer are switched here rather than in Begin, and the depth
			// buffer stays swapped until End.
			device.DepthStencilBuffer = _depthBuffer;

			device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.White, 1.0f, 0);
			// Binds the light-space map published by the shadow pass. The blur stages below rebind
			// this same parameter to their own inputs.
			Effect.Parameters["shadowMap"].SetValue(EffectManager.ShadowMap);

			// Draw visible objects.
			foreach (ObjectX obj in visibleObjectList)
			{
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

			// Do the blurring.
			Effect.CurrentTechnique = Effect.Techniques["Blur"];
			// Effect.Begin must come before the pass Begin calls, and Effect.End closes after both
			// passes.
			Effect.Begin();

			// Horizontal blur.
			device.SetRenderTarget(0, _hBlurRenderTarget);
			device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Black, 1.0f, 0);

			// The shadow term is read only after the device has switched away from its target.
			Effect.Parameters["shadowMap"].SetValue(_shadowTermRenderTarget.GetTexture());

			Effect.CurrentTechnique.Passes["HBlur"].Begin();

			DrawFullScreenQuad(device);

			Effect.CurrentTechnique.Passes["HBlur"].End();

			// Vertical blur.
			device.SetRenderTarget(0, RenderTarget);
			device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Black, 1.0f, 0);

			// The vertical pass takes the horizontally blurred texture, so RenderTarget receives
			// both blurs in turn.
			Effect.Parameters["shadowMap"].SetValue(_hBlurRenderTarget.GetTexture());

			Effect.CurrentTechnique.Passes["VBlur"].Begin();

			DrawFullScreenQuad(device);

			Effect.CurrentTechnique.Passes["VBlur"].End();

			Effect.End();
		}

		public override void End(GraphicsDevice device)
		{
			if (EffectManager.DetailLevel != EffectManager.DetailLevels.High)
				return;
			
			base.End(device);

			// Setup render preferences.
			EffectManager.IsSoftShadowEnabled = true;
			// From here on, EffectManager.ShadowMap holds the blurred screen-space term instead of
			// the light's map, so later passes that read it get this texture.
			EffectManager.ShadowMap = RenderTarget.GetTexture();

			// Restores the depth buffer saved in Begin.
			device.DepthStencilBuffer = _oldDepthBuffer;
		}
	}
}
