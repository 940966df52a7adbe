using System;
using System.ComponentModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics.RenderPasses
{
	/// <summary>
	/// A render pass that renders the scene with the colors inverted.
	/// </summary>
	[DisplayName("Invert Render Pass")]
	[XmlSerializable]
	public class InvertRenderPass : RenderPass
	{
		/// <summary>
		/// Loads content for the invert render pass.
		/// </summary>
		/// <param name="device">Graphics device to use when rendering.</param>
		/// <param name="content">Content manager to use when loading files.</param>
		public override void LoadContent(GraphicsDevice device, ContentManager content)
		{
			base.LoadContent(device, content);

			try
			{
				Effect = content.Load<Effect>(@"Shaders\Invert");
			}
			catch (Exception ex)
			{
				throw new Exception("The invert effect file could not be loaded.", ex);
			}
		}

		/// <summary>
		/// Called when the screen is resized.
		/// </summary>
		/// <param name="device">Graphics device that was resized.</param>
		public override void OnResize(GraphicsDevice device)
		{
			base.OnResize(device);

			// The target matches the back buffer's multisampling, so it can be used alongside the
			// device's depth buffer.
			RenderTarget = new RenderTarget2D(device, GetWidth(device), GetHeight(device), 1,
				SurfaceFormat.Color, device.PresentationParameters.MultiSampleType,
				device.PresentationParameters.MultiSampleQuality);
			// The quad is rebuilt at the new size with a 4x4 grid.
			LoadFullscreenQuad(device, new Point(4, 4));
		}

		/// <summary>
		/// Begins the invert render pass.
		/// </summary>
		/// <param name="device">Device to use for rendering.</param>
		/// <param name="scene">Scene being drawn.</param>
		public override void Begin(GraphicsDevice device, Scene scene)
		{
			base.Begin(device, scene);

			device.SetRenderTarget(0, RenderTarget);
			device.Clear(Color.Black);

			Effect.Begin();
			// This needs an earlier pass with a render target. PreviousRenderTarget is null when
			// this pass is first in the list.
			Effect.Parameters["screenMap"].SetValue(PreviousRenderTarget.GetTexture());
		}

		/// <summary>
		/// Inverts the previous render target's colors.
		/// </summary>
		/// <param name="gameTime">Time elapsed since last draw.</param>
		/// <param name="device">Device to use when drawing.</param>
		/// <param name="visibleObjectList">Visible cullable objects.</param>
		/// <param name="nonCullableObjectList">Non-cullable objects.</param>
		/// <param name="depthSortedObjectList">Objects that are always depth sorted.</param>
		public override void DrawObjects(GameTime gameTime, GraphicsDevice device,
			List<ObjectX> visibleObjectList, Dictionary<string, ObjectX> nonCullableObjectList,
			List<DepthSortEntry> depthSortedObjectList)
		{
			Effect.CurrentTechnique.Passes[0].Begin();
			DrawFullScreenQuad(device);
			Effect.CurrentTechnique.Passes[0].End();
		}

		/// <summary>
		/// Ends the invert render pass.
		/// </summary>
		/// <param name="device">Device that was used for rendering.</param>
		public override void End(GraphicsDevice device)
		{
			base.End(device);
			// This is the reverse of Begin. The base End runs before Effect.End.
			Effect.End();
		}
	}
}
