using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics.RenderPasses
{
    /// <summary>
    /// A render pass that brightens objects on a pixel-by-pixel basis.
    /// </summary>
    [XmlSerializable]
    [DisplayName("Brightness Render Pass")]
    public class BrightnessRenderPass : RenderPass
    {
        #region Field Region

        /// <summary>
        /// Number to scale the brightness by.
        /// </summary>
        private float _scale = 1.0f;

        #endregion

        #region Property Region

        /// <summary>
        /// Number to scale the brightness by.
        /// </summary>
        [Category("Brightness")]
        [DisplayName("Scale")]
        [Description("Number to scale the brightness by.  [0.0f, 100.0f]")]
        public float Scale
        {
            get { return _scale; }
            // Values outside [0, 100] are clamped rather than rejected, so 250 becomes 100 and -1
            // becomes 0.
            set { _scale = MathHelper.Clamp(value, 0.0f, 100.0f); }
        }

        #endregion

        #region Method Region

        /// <summary>
        /// Loads the image effect and render targets.
        /// </summary>
        /// <param name="device">GraphicsDevice containing resources.</param>
        /// <param name="content">ContentManager containing resources.</param>
        public override void LoadContent(GraphicsDevice device, ContentManager content)
        {
            // The base pass runs first so its resources exist before the effect is assigned.
            base.LoadContent(device, content);

            try
            {
                // The asset path is relative to the content root; the shader must declare the
                // "scale" and "screenMap" parameters used in Begin.
                Effect = content.Load<Effect>(@"Shaders\Brightness");
            }
            catch (Exception e)
            {
                // The original exception is kept as the inner exception so the content pipeline's
                // reason is not lost.
                throw new Exception("The brightness effect file could not be loaded.", e);
            }
        }

        /// <summary>
        /// Notifies the render pass it that it needs to create a render target with new dimensions.  
        /// </summary>
        /// <param name="device">GraphicsDevice containing resources.</param>
        public override void OnResize(GraphicsDevice device)
        {
            base.OnResize(device);

            // Create new render target.
            RenderTarget = new RenderTarget2D(device, GetWidth(device), GetHeight(device), 1, SurfaceFormat.Color,
                device.PresentationParameters.MultiSampleType, device.PresentationParameters.MultiSampleQuality);

            // The full-screen quad is rebuilt with the new render target so it matches the resized
            // dimensions.
            LoadFullscreenQuad(device, new Point(4, 4));
        }

        /// <summary>
        /// Sets the render target, clears it and begins the brightness effect
        /// with the scale and the previous render target as input.
        /// </summary>
        /// <param name="device">GraphicsDevice containing resources.</param>
        /// <param name="scene">Scene containing the render pass.</param>
        public override void Begin(GraphicsDevice device, Scene scene)
        {
            base.Begin(device, scene);

            // Target render target.
            device.SetRenderTarget(0, RenderTarget);
            // Clearing to black ensures pixels the quad does not cover do not keep the previous
            // frame's contents.
            device.Clear(Color.Black);

            // Setup effect.
            Effect.Begin();
            // Parameters are set after Effect.Begin and before the pass begins, so the values
            // apply to this frame's draw.
            Effect.Parameters["scale"].SetValue(_scale);
            // This pass reads the output of the preceding pass, so it can only follow another pass
            // that has a render target.
            Effect.Parameters["screenMap"].SetValue(PreviousRenderTarget.GetTexture());
        }

        /// <summary>
        /// Draws the objects visible to the camera.
        /// </summary>
        /// <param name="gameTime">GameTime object that contains timing information about the game.</param>
        /// <param name="device">GraphicsDevice containing resources.</param>
        /// <param name="visibleObjectList">List of all objects visible to the main camera.</param>
        /// <param name="nonCullableObjectList">Dictionary containing the objects in the scene that are not cullable.</param>
        /// <param name="depthSortedObjectList">Sorted list of objects by depth from the main camera.</param>
        public override void DrawObjects(GameTime gameTime, GraphicsDevice device,
            List<ObjectX> visibleObjectList, Dictionary<string, ObjectX> nonCullableObjectList,
            List<DepthSortEntry> depthSortedObjectList)
        {
            // The scene objects are not drawn here; a single quad applies the brightness shader to
            // the whole previous image.
            Effect.CurrentTechnique.Passes[0].Begin();
            DrawFullScreenQuad(device);
            Effect.CurrentTechnique.Passes[0].End();
        }

        /// <summary>
        /// Ends the brightness effect.
        /// </summary>
        /// <param name="device">GraphicsDevice containing resources.</param>
        public override void End(GraphicsDevice device)
        {
            base.End(device);
            // The effect is ended after the base End, reversing the order used in Begin.
            Effect.End();
        }

        #endregion
    }
}
