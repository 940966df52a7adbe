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
    /// A render pass that blurs objects on a pixel-by-pixel basis based on the previous
    /// frame.
    /// </summary>
    [XmlSerializable]
    [DisplayName("Motion Blur Render Pass")]
    public class MotionBlurRenderPass : RenderPass
    {
        #region Field Region

        /// <summary>
        /// Strength of the blur.
        /// </summary>
        private float _blurStrength = 0.75f;

        /// <summary>
        /// True if this is the first frame.
        /// </summary>
        private bool _isFirstFrame = true;

        /// <summary>
        /// Holds the previously blended frame while the next one is drawn into RenderTarget.
        /// </summary>
        private RenderTarget2D _blurHistoryTarget;

        #endregion

        #region Property Region

        /// <summary>
        /// Strength of the blur.
        /// </summary>
        [Category("Motion Blur")]
        [DisplayName("Blur Strength")]
        [Description("Strength of the blur.  [0.0f, 0.99f]")]
        public float BlurStrength
        {
            get { return _blurStrength; }
            set
            {
                // The cap below 1 keeps some of the current frame in each blend; at 1 the image
                // would stay on the previous frame indefinitely.
                _blurStrength = MathHelper.Clamp(value, 0.0f, 0.99f);
                // The effect is null before LoadContent, so the value is only stored then and
                // pushed in LoadContent.
                if (Effect != null) { Effect.Parameters["blurStrength"].SetValue(_blurStrength); }
            }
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
            base.LoadContent(device, content);

            try
            {
                Effect = content.Load<Effect>(@"Shaders\MotionBlur");
            }
            catch (Exception e)
            {
                throw new Exception("The motion blur effect file could not be loaded.", e);
            }
            
            // The stored strength is pushed after loading so values set before loading take
            // effect.
            Effect.Parameters["blurStrength"].SetValue(_blurStrength);
        }

        /// <summary>
        /// Unloads the render targets.
        /// </summary>
        public override void UnloadContent()
        {
            base.UnloadContent();
            if (_blurHistoryTarget != null) { _blurHistoryTarget.Dispose(); }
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

            if (_blurHistoryTarget != null) { _blurHistoryTarget.Dispose(); }
            _blurHistoryTarget = new RenderTarget2D(device, GetWidth(device), GetHeight(device), 1, SurfaceFormat.Color,
                device.PresentationParameters.MultiSampleType, device.PresentationParameters.MultiSampleQuality);

            LoadFullscreenQuad(device, new Point(4, 4));

            // After a resize, the new target holds no previous frame, so the next frame blends
            // with the current screen instead.
            _isFirstFrame = true;
        }

        /// <summary>
        /// Begins the motion blur effect with the previous frame and the current
        /// screen as input, then sets the render target.
        /// </summary>
        /// <param name="device">GraphicsDevice containing resources.</param>
        /// <param name="scene">Scene containing the render pass.</param>
        public override void Begin(GraphicsDevice device, Scene scene)
        {
            // The last blended frame becomes the history and the other target is drawn into.
            RenderTarget2D blendedFrame = RenderTarget;
            RenderTarget = _blurHistoryTarget;
            _blurHistoryTarget = blendedFrame;

            base.Begin(device, scene);

            Effect.Begin();

            // On the first frame the history target is empty, so the current image is used as the
            // previous frame and there is no blend with garbage.
            Effect.Parameters["previousFrame"].SetValue(_isFirstFrame ? PreviousRenderTarget.GetTexture() : _blurHistoryTarget.GetTexture());
            Effect.Parameters["screenMap"].SetValue(PreviousRenderTarget.GetTexture());

            // Target render target.
            device.SetRenderTarget(0, RenderTarget);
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
            Effect.CurrentTechnique.Passes[0].Begin();
            DrawFullScreenQuad(device);
            Effect.CurrentTechnique.Passes[0].End();
        }

        /// <summary>
        /// Ends the motion blur effect.
        /// </summary>
        /// <param name="device">GraphicsDevice containing resources.</param>
        public override void End(GraphicsDevice device)
        {
            base.End(device);
            Effect.End();

            // From now on RenderTarget holds the last blended frame, which becomes the history for
            // the next frame.
            _isFirstFrame = false;
        }

        #endregion
    }
}
