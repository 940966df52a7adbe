/*
 * Blurs the output of the preceding render pass in two steps: a horizontal pass into a private
 * intermediate target, then a vertical pass that reads that result and writes into this pass's own
 * render target. LoadContent must run before anything else, because it creates Effect. OnResize
 * then builds both targets at the size GetWidth/GetHeight report and loads the fullscreen quad.
 * Each frame, Begin sets the texture size and starts the effect, DrawObjects runs the two passes,
 * and End closes the effect. The blur width is kept in a field, so it can be set before the effect
 * exists and is pushed to the shader once it does.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics.RenderPasses
{
    /// <summary>
    /// Performs a separable Gaussian filter blur pass on the previous pass's render target.
    /// </summary>
    [XmlSerializable, System.ComponentModel.DisplayName("Blur Render Pass")]
    public class BlurRenderPass : RenderPass
    {
        #region Attributes
        /// <summary>
        /// Default width 2.0; the setter keeps it within [0, 10].
        /// </summary>
        float _blurWidth = 2.0f;
        RenderTarget2D _hBlurRenderTarget = null;
        #endregion

        #region Properties
        /// <summary>
        /// Width of the blur.  [0.0f, 10.0f]
        /// </summary>
        [System.ComponentModel.Description("Width of the blur.  [0.0f, 10.0f]")]
        [System.ComponentModel.Category("Blur")]
        [System.ComponentModel.DisplayName("Blur Width")]
        public float BlurWidth
        {
            get { return _blurWidth; }
            set
            {
                // For example, 12 is stored as 10 and -1 as 0. The value reaches the shader at
                // once only when the effect is already loaded; otherwise LoadContent pushes it
                // later.
                _blurWidth = MathHelper.Clamp(value, 0, 10);
                if (Effect != null)
                    Effect.Parameters["blurWidth"].SetValue(_blurWidth);
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Loads the blur effect and sets blur width parameter.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="content"></param>
        public override void LoadContent(GraphicsDevice device, ContentManager content)
        {
            base.LoadContent(device, content);

            try
            {
                // A load failure is rethrown with a readable message, and the original exception
                // is kept as the inner exception.
                Effect = content.Load <Effect> ( @"Shaders\Blur");
            }
            catch (Exception ex)
            {
                throw new Exception("The blur effect file could not be loaded.", ex);
            }

            // Applies a width that was set before the effect existed, so the shader and the
            // property agree from the first frame.
            Effect.Parameters["blurWidth"].SetValue(_blurWidth);
        }

        public override void UnloadContent()
        {
            base.UnloadContent();
            // The intermediate target exists only after OnResize has run, hence the null check.
            if (_hBlurRenderTarget != null)
                _hBlurRenderTarget.Dispose();
        }

        public override void OnResize(GraphicsDevice device)
        {
            base.OnResize(device);
            // The old intermediate target is released before it is replaced, so repeated resizes
            // do not pile up targets.
            if (_hBlurRenderTarget != null)
                _hBlurRenderTarget.Dispose();
            // Both targets use the same size and the device's multisample settings, so the
            // horizontal result lines up with the vertical pass that reads it.
            _hBlurRenderTarget = new RenderTarget2D(device, GetWidth(device), GetHeight(device), 1, SurfaceFormat.Color,
                device.PresentationParameters.MultiSampleType, device.PresentationParameters.MultiSampleQuality);
            RenderTarget  = new RenderTarget2D(device, GetWidth(device), GetHeight(device), 1, SurfaceFormat.Color,
                device.PresentationParameters.MultiSampleType, device.PresentationParameters.MultiSampleQuality);

            LoadFullscreenQuad(device, new Point(4, 4));
        }

        /// <summary>
        /// Sets textureSize param then begins the drawing of the associated Effect technique.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="scene"></param>
        public override void Begin(GraphicsDevice device, Scene scene)
        {
            base.Begin(device, scene);
            // Set every frame from the current device, so the shader sees the new size after a
            // resize.
            Effect.Parameters["textureSize"].SetValue(new Vector2(GetWidth(device), GetHeight(device)));
            Effect.Begin();
        }

        /// <summary>
        /// Sets textureMap param of associated Effect to the previous render target (render target of render pass just
        /// before this one gets executed), performs horizontal blur into an intermediate target, then performs vertical
        /// blur and writes the result to this pass's render target.
        /// </summary>
        /// <param name="gameTime"></param>
        /// <param name="device"></param>
        /// <param name="visibleObjectList"></param>
        /// <param name="nonCullableObjectList"></param>
        /// <param name="depthSortedObjectList"></param>
        public override void DrawObjects(GameTime gameTime, GraphicsDevice device, List<ObjectX> visibleObjectList,
            Dictionary<string, ObjectX> nonCullableObjectList, List<DepthSortEntry> depthSortedObjectList)
        {
            // The horizontal step samples PreviousRenderTarget, so this pass needs a pass before
            // it that has already drawn.
            device.SetRenderTarget(0, _hBlurRenderTarget);
            Effect.Parameters["textureMap"].SetValue(PreviousRenderTarget.GetTexture());
            Effect.CurrentTechnique.Passes["HBlur"].Begin();
            DrawFullScreenQuad(device);
            Effect.CurrentTechnique.Passes["HBlur"].End();

            // Switching the device to RenderTarget resolves the intermediate target, which is why
            // its texture is read only after this line.
            device.SetRenderTarget(0, RenderTarget);
            Effect.Parameters["hBlurMap"].SetValue(_hBlurRenderTarget.GetTexture());
            Effect.CurrentTechnique.Passes["VBlur"].Begin();
            DrawFullScreenQuad(device);
            Effect.CurrentTechnique.Passes["VBlur"].End();
        }

        /// <summary>
        /// Ends drawing of associated Effect technique.
        /// </summary>
        /// <param name="device"></param>
        public override void End(GraphicsDevice device)
        {
            base.End(device);
            // Pairs with Effect.Begin in Begin; the two must always run as a pair.
            Effect.End();
        }
        #endregion
    }
}
