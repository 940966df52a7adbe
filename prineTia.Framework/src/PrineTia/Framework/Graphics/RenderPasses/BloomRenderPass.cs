/*
 * Produces a bloom image from the previous pass's output. The scene texture is downsampled to
 * quarter size, blurred horizontally and then vertically, and a final pass renders into the
 * full-size RenderTarget with both the scene and the blurred map bound. OnResize, which the base
 * LoadContent and device resets call, builds the three quarter-size targets, the full-size target
 * and a 4x4 quad grid. LoadContent then loads the effect and pushes the five tunable values. Begin
 * opens the effect, DrawObjects runs its four passes, and End unbinds the render target before
 * closing the effect, so these must be called in that order each frame.
 */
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
	/// The BloomRenderPass encapsulates a bloom effect.
	/// </summary>
	[XmlSerializable]
	[DisplayName("Bloom Render Pass")]
	public class BloomRenderPass : RenderPass
	{
		//private variables
		private RenderTarget2D _downsampleRenderTarget;
		/// <summary>
		/// Both blur targets share the downsample target's quarter size, so each blur runs on a
		/// sixteenth of the full-size pixel count.
		/// </summary>
		private RenderTarget2D _hBlurRenderTarget;
		private RenderTarget2D _vBlurRenderTarget;

		/// <summary>
		/// These defaults lie inside the ranges the setters clamp to, and LoadContent pushes them
		/// to the effect, so an unconfigured pass still renders with these values.
		/// </summary>
		private float _highlightThreshold = 0.9f;
		private float _sceneIntensity = 0.8f;
		private float _glowIntensity = 0.2f;
		private float _highlightIntensity = 0.5f;
		private float _blurWidth = 5f;
		
		[DisplayName("Highlight Threshold")]
		[Category("Bloom")]
		[Description("Threshold in which highlights form.  [0.0f, 1.0f]")]
		public float HighlightThreshold
		{
			get { return _highlightThreshold; }
			set
			{
				// Out-of-range input is clamped rather than rejected, so 1.3 becomes 1.0 and -0.2
				// becomes 0. Before LoadContent the Effect is null, so the value is only stored
				// and reaches the shader when LoadContent pushes it.
				_highlightThreshold = MathHelper.Clamp(value, 0f, 1f);
				if (Effect != null)
				{
					Effect.Parameters["highlightThreshold"].SetValue(_highlightThreshold);
				}
			}
		}
		[DisplayName("Scene Intensity")]
		[Description("Intensity of the scene component in the composition.  [0.0f, 2.0f]")]
		[Category("Bloom")]
		public float SceneIntensity
		{
			get { return _sceneIntensity; }
			set
			{
				_sceneIntensity = MathHelper.Clamp(value, 0f, 2f);
				if (Effect != null)
				{
					Effect.Parameters["sceneIntensity"].SetValue(_sceneIntensity);
				}
			}
		}
		[DisplayName("Glow Intensity")]
		[Description("Intensity of the glow component in the composition.  [0.0f, 2.0f]")]
		[Category("Bloom")]
		public float GlowIntensity
		{
			get { return _glowIntensity; }
			set
			{
				_glowIntensity = MathHelper.Clamp(value, 0f, 2f);
				if (Effect != null)
				{
					Effect.Parameters["glowIntensity"].SetValue(_glowIntensity);
				}
			}
		}
		[DisplayName("Highlight Intensity")]
		[Description("Intensity of the highlight component in the composition.  [0.0f, 10.0f]")]
		[Category("Bloom")]
		public float HighlightIntensity
		{
			get { return _highlightIntensity; }
			set
			{
				_highlightIntensity = MathHelper.Clamp(value, 0f, 10f);
				if (Effect != null)
				{
					Effect.Parameters["highlightIntensity"].SetValue(_highlightIntensity);
				}
			}
		}

		[DisplayName("Blur Width")]
		[Description("Width of the blur used to form the glow component.  [0.0f, 10.0f]")]
		[Category("Bloom")]
		public float BlurWidth
		{
			get { return _blurWidth; }
			set
			{
				_blurWidth = MathHelper.Clamp(value, 0f, 10f);
				if (Effect != null)
				{
					Effect.Parameters["blurWidth"].SetValue(_blurWidth);
				}
			}
		}

		/// <summary>
		/// Does all the work necessary to allow this render pass to render.
		/// </summary>
		public override void LoadContent(GraphicsDevice device, ContentManager content)
		{
			base.LoadContent(device, content);

			//load the effect
			try { Effect = content.Load<Effect>(@"Shaders\Bloom"); }
			catch (Exception e) { throw new Exception("The bloom effect file could not be loaded.", e); }
			// These writes repeat what the setters do because any property set before the effect
			// existed was only stored. The base LoadContent has already run OnResize, so the
			// targets exist by this point.
			Effect.Parameters["highlightThreshold"].SetValue(_highlightThreshold);
			Effect.Parameters["sceneIntensity"].SetValue(_sceneIntensity);
			Effect.Parameters["glowIntensity"].SetValue(_glowIntensity);
			Effect.Parameters["highlightIntensity"].SetValue(_highlightIntensity);
			Effect.Parameters["blurWidth"].SetValue(_blurWidth);
		}
		/// <summary>
		/// Unloads resources for this render pass.
		/// </summary>
		public override void UnloadContent()
		{
			// The base call disposes the full-size RenderTarget, drops the effect and detaches the
			// device-reset handler. The quarter-size targets are owned here and must be disposed
			// separately.
			base.UnloadContent();

			if (_downsampleRenderTarget != null)
			{
				_downsampleRenderTarget.Dispose();
			}
			if (_hBlurRenderTarget != null)
			{
				_hBlurRenderTarget.Dispose();
			}
			if (_vBlurRenderTarget != null)
			{
				_vBlurRenderTarget.Dispose();
			}
		}

		/// <summary>
		/// Handles resizing of the device.
		/// </summary>
		public override void OnResize(GraphicsDevice device)
		{
			base.OnResize(device);

			if (_downsampleRenderTarget != null)
			{
				_downsampleRenderTarget.Dispose();
			}
			if (_hBlurRenderTarget != null)
			{
				_hBlurRenderTarget.Dispose();
			}
			if (_vBlurRenderTarget != null)
			{
				_vBlurRenderTarget.Dispose();
			}

			// Integer division sizes each target at a quarter per side, so a 1280x720 viewport
			// gives 320x180 and a width of 1279 gives 319.
			_downsampleRenderTarget = new RenderTarget2D(
				device, GetWidth(device) / 4, GetHeight(device) / 4, 1,
				SurfaceFormat.Color,
				device.PresentationParameters.MultiSampleType,
				device.PresentationParameters.MultiSampleQuality
				);
			_hBlurRenderTarget = new RenderTarget2D(
				device, GetWidth(device) / 4, GetHeight(device) / 4, 1,
				SurfaceFormat.Color,
				device.PresentationParameters.MultiSampleType,
				device.PresentationParameters.MultiSampleQuality
				);
			_vBlurRenderTarget = new RenderTarget2D(
				device, GetWidth(device) / 4, GetHeight(device) / 4, 1,
				SurfaceFormat.Color,
				device.PresentationParameters.MultiSampleType,
				device.PresentationParameters.MultiSampleQuality
				);

			// Replaces the target the base OnResize just disposed. Its size comes from Resolution
			// when that is non-zero, otherwise from the viewport.
			RenderTarget = new RenderTarget2D(
				device, GetWidth(device), GetHeight(device), 1,
				SurfaceFormat.Color,
				device.PresentationParameters.MultiSampleType,
				device.PresentationParameters.MultiSampleQuality
				);

			// A 4x4 grid gives 25 vertices and 96 indices, which is 32 triangles, drawn by each of
			// the four passes in DrawObjects.
			LoadFullscreenQuad(device, new Point(4, 4));
		}

		/// <summary>
		/// Begin drawing a scene through this render pass.
		/// </summary>
		public override void Begin(GraphicsDevice device, Scene scene)
		{
			base.Begin(device, scene);
			//begin the render pass
			Effect.Parameters["windowSize"].SetValue(new Vector2(GetWidth(device), GetHeight(device)));
			// Effect.Begin is paired with Effect.End in End, and the individual passes are begun
			// and ended inside DrawObjects.
			Effect.Begin();
		}
		/// <summary>
		/// Handles drawing all the objects into a render target.
		/// </summary>
		public override void DrawObjects(
			GameTime gameTime,
			GraphicsDevice device,
			List<ObjectX> visibleObjectList,
			Dictionary<string, ObjectX> nonCullableObjectList,
			List<DepthSortEntry> depthSortedObjectList)
		{
			//downsample
			device.SetRenderTarget(0, _downsampleRenderTarget);
			// The object lists are ignored here. The input is whatever PreviousRenderTarget holds,
			// so it must be set to the prior pass's output before drawing.
			Effect.Parameters["screenMap"].SetValue(PreviousRenderTarget.GetTexture());

			Effect.CurrentTechnique.Passes["DownSample"].Begin();
			DrawFullScreenQuad(device);
			Effect.CurrentTechnique.Passes["DownSample"].End();

			//horizontal blur
			device.SetRenderTarget(0, _hBlurRenderTarget);
			// Each stage reads the texture of the target the previous stage wrote, so the four
			// stages cannot be reordered.
			Effect.Parameters["downSampleMap"].SetValue(_downsampleRenderTarget.GetTexture());

			Effect.CurrentTechnique.Passes["HBlur"].Begin();
			DrawFullScreenQuad(device);
			Effect.CurrentTechnique.Passes["HBlur"].End();

			//vertical blur
			device.SetRenderTarget(0, _vBlurRenderTarget);
			Effect.Parameters["hBlurMap"].SetValue(_hBlurRenderTarget.GetTexture());

			Effect.CurrentTechnique.Passes["VBlur"].Begin();
			DrawFullScreenQuad(device);
			Effect.CurrentTechnique.Passes["VBlur"].End();

			//final pass
			device.SetRenderTarget(0, RenderTarget);
			// screenMap is still bound from the downsample step, so the final pass has both the
			// original scene and the blurred map while writing at full resolution.
			Effect.Parameters["vBlurMap"].SetValue(_vBlurRenderTarget.GetTexture());

			Effect.CurrentTechnique.Passes["Final"].Begin();
			DrawFullScreenQuad(device);
			Effect.CurrentTechnique.Passes["Final"].End();
		}
		/// <summary>
		/// End drawing a scene through this rende pass.
		/// </summary>
		public override void End(GraphicsDevice device)
		{
			// The base call unbinds render target 0 before the effect ends, which lets the next
			// pass read RenderTarget's texture.
			base.End(device);

			//end the render pass
			Effect.End();
		}
	}
}
