using System;
using System.ComponentModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics.RenderPasses
{
    /// <summary>
    /// This render pass draws a glow effect to make bright parts of the scene glow.
    /// </summary>
    [DisplayName("Glow Render Pass")]
    [XmlSerializable]
    public class GlowRenderPass : RenderPass
    {
        // Private parameters
        private float _glowIntensity = 2.0f;
        private RenderTarget2D _hBlurRenderTarget;
        private RenderTarget2D _vBlurRenderTarget;

        /// <summary>
        /// Gets or sets the global intensity of the glow effect.
        /// </summary>
        [DisplayName("Glow Intensity")]
        [Description("Global intensity of the glow effect.")]
        [Category("Glow")]
        public float GlowIntensity
        {
            get
            {
                return _glowIntensity;
            }
            set
            {
                // Negative values are clamped to zero, so no glow is added; there is no upper
                // bound.
                _glowIntensity = MathHelper.Clamp(value, 0.0f, float.PositiveInfinity);

                // The effect is null before LoadContent, which pushes the stored value.
                if (Effect != null)
                {
                    Effect.Parameters["glowIntensity"].SetValue(_glowIntensity);
                }
            }
        }

        /// <summary>
        /// Load the effect(s) and any needed content from the content pipeline.
        /// </summary>
        /// <param name="device">Device to draw to.</param>
        /// <param name="content">Content manager to use to load content.</param>
        public override void LoadContent(GraphicsDevice device, ContentManager content)
        {
            base.LoadContent(device, content);

            // Load the effect
            try
            {
                Effect = content.Load<Effect>(@"Shaders\Glow");
            }
            catch (Exception e)
            {
                throw new Exception("The glow effect file could not be loaded.", e);
            }

            // Set shader parameters
            Effect.Parameters["glowIntensity"].SetValue(_glowIntensity);
        }

        /// <summary>
        /// Unload any content when the render pass is no longer needed.
        /// </summary>
        public override void UnloadContent()
        {
            base.UnloadContent();

            // Both blur targets are created only in OnResize, so they can still be null here.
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
        /// Called when a device resize occurs.
        /// </summary>
        /// <param name="device">Device that was resized.</param>
        public override void OnResize(GraphicsDevice device)
        {
            base.OnResize(device);

            // Destroy render targets
            if (_hBlurRenderTarget != null)
            {
                // The old targets are released before they are replaced, so GPU memory does not
                // grow with each resize.
                _hBlurRenderTarget.Dispose();
            }

            if (_vBlurRenderTarget != null)
            {
                _vBlurRenderTarget.Dispose();
            }

            // Recreate render targets
            _hBlurRenderTarget = new RenderTarget2D(device, GetWidth(device),
                GetHeight(device), 1, SurfaceFormat.Color,
                device.PresentationParameters.MultiSampleType,
                device.PresentationParameters.MultiSampleQuality);

            _vBlurRenderTarget = new RenderTarget2D(device, GetWidth(device),
                GetHeight(device), 1, SurfaceFormat.Color,
                device.PresentationParameters.MultiSampleType,
                device.PresentationParameters.MultiSampleQuality);

            // RenderTarget is replaced here without disposing the old one in this class.
            RenderTarget = new RenderTarget2D(device, GetWidth(device),
                GetHeight(device), 1, SurfaceFormat.Color,
                device.PresentationParameters.MultiSampleType,
                device.PresentationParameters.MultiSampleQuality);

            // Recreate fullscreen quad
            LoadFullscreenQuad(device, new Point(4, 4));
        }

        /// <summary>
        /// Begin the render pass.
        /// </summary>
        /// <param name="device">Device to draw to.</param>
        /// <param name="scene">Scene that is being drawn.</param>
        public override void Begin(GraphicsDevice device, Scene scene)
        {
            base.Begin(device, scene);

            // The size of one texel in UV units, used as the blur step; for example, 1280 wide
            // gives about 0.00078. It is set every frame so it follows resizes.
            Effect.Parameters["pixelSize"].SetValue(new Vector2(1.0f / GetWidth(device), 1.0f / GetHeight(device)));
            Effect.Begin();
        }

        /// <summary>
        /// Draw the objects.
        /// </summary>
        /// <param name="gameTime">Frame game time.</param>
        /// <param name="device">Device to draw to.</param>
        /// <param name="visibleObjectList">List of visible objects.</param>
        /// <param name="nonCullableObjectList">Non-cullable object list.</param>
        /// <param name="depthSortedObjectList">List of depth-sorted objects.</param>
        public override void DrawObjects(GameTime gameTime, GraphicsDevice device,
            System.Collections.Generic.List<ObjectX> visibleObjectList,
            System.Collections.Generic.Dictionary<string, ObjectX> nonCullableObjectList,
            System.Collections.Generic.List<DepthSortEntry> depthSortedObjectList)
        {
            // Blur
 
            // Set the render target
            device.SetRenderTarget(0, _hBlurRenderTarget);

            // Blur horizontally
            Effect.Parameters["colorMap"].SetValue(PreviousRenderTarget.GetTexture());
            // The blur is split into two passes: horizontal into one target, then vertical from
            // that result into the second, giving a 2D blur in two one-dimensional steps.
            Effect.CurrentTechnique.Passes["BlurHorizontal"].Begin();

            DrawFullScreenQuad(device);
            
            Effect.CurrentTechnique.Passes["BlurHorizontal"].End();

            // Set the render target
            device.SetRenderTarget(0, _vBlurRenderTarget);

            // Blur vertically
            Effect.Parameters["colorMap"].SetValue(_hBlurRenderTarget.GetTexture());
            Effect.CurrentTechnique.Passes["BlurVertical"].Begin();

            DrawFullScreenQuad(device);

            Effect.CurrentTechnique.Passes["BlurVertical"].End();
         
            // Set the render target
            device.SetRenderTarget(0, RenderTarget);

            // Combine

            // Set texture
            Effect.Parameters["colorMap"].SetValue(PreviousRenderTarget.GetTexture());
            // Combine adds the blurred glow onto the unblurred previous image, so colorMap is
            // reset to the original texture first.
            Effect.Parameters["glowMap"].SetValue(_vBlurRenderTarget.GetTexture());

            // Combine images
            Effect.CurrentTechnique.Passes["Combine"].Begin();
            
            DrawFullScreenQuad(device);
            
            Effect.CurrentTechnique.Passes["Combine"].End();
        }

        /// <summary>
        /// End the render pass.
        /// </summary>
        /// <param name="device">Device to draw to.</param>
        public override void End(GraphicsDevice device)
        {
            base.End(device);

            Effect.End();
        }
    }
}
