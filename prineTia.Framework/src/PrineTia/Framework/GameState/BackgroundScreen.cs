using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace PrineTia.Framework.GameState
{
    /// <summary>
    /// The background screen sits behind all the other menu screens.
    /// It draws a background image that remains fixed in place regardless
    /// of whatever transitions the screens on top of it may be doing.
    /// </summary>
    public class BackgroundScreen : Screen
    {
        #region Fields
        
        private string _backgroundTextureName;
        private Texture2D _backgroundTexture;
        private bool _maintainAspectRatio;
        private float _aspectRatio;

        #endregion

        #region Properties

        /// <summary>
        /// A change only takes effect on the next Draw; the texture aspect ratio is computed once,
        /// at load.
        /// </summary>
        public bool MaintainAspectRatio
        {
            get { return _maintainAspectRatio; }
            set { _maintainAspectRatio = value; }
        }
       
        #endregion

        #region Initialization

        /// <summary>
        /// Constructor.
        /// </summary>
        public BackgroundScreen(string backgroundTextureName, bool maintainAspectRatio)
        {
            _backgroundTextureName = backgroundTextureName;
            _maintainAspectRatio = maintainAspectRatio;        
            TransitionOnTime = TimeSpan.FromSeconds(.5);
            // The screen fades over half a second both on and off.
            TransitionOffTime = TimeSpan.FromSeconds(.5);
        }

        /// <summary>
        /// Load content.
        /// </summary>
        public override void LoadContent()
        {
            base.LoadContent();

            // Load the background texture.
            try
            {
                _backgroundTexture = Content.Load<Texture2D>(_backgroundTextureName);
                // The ratio is cached once here; Draw compares it with the viewport ratio every
                // frame.
                _aspectRatio = (float)_backgroundTexture.Width / (float)_backgroundTexture.Height;
            }
            catch (Exception e)
            {
                throw new Exception("The texture named " + _backgroundTextureName + " could not be loaded.", e);
            }
        }

        /// <summary>
        /// Unload content.
        /// </summary>
        public override void UnloadContent()
        {
            base.UnloadContent();

            if (_backgroundTexture != null)
            {
                _backgroundTexture.Dispose();
            }
        }

        #endregion

        #region Update and Draw

        /// <summary>
        /// This screen is always system on, so always return false for other screen focus.
        /// </summary>
        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            // Passing false for covered keeps this screen active and drawn while other screens sit
            // on top of it.
            base.Update(gameTime, otherScreenHasFocus, false);
        }

        /// <summary>
        /// Draw the background screen.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            Rectangle viewportRectangle;
            // With aspect kept, the image is fitted inside the viewport and centered, leaving bars
            // on one axis.
            if (_maintainAspectRatio)
            {
                float scale, screenRatio = (float)Device.Viewport.Width / (float)Device.Viewport.Height;
                // For example, a 2:1 image on a 1280x960 viewport (about 1.33) is wider, so scale
                // = 1280/width and the image is drawn 640 high, starting at y = 160.
                scale = _aspectRatio > screenRatio ? (float)Device.Viewport.Width / _backgroundTexture.Width : (float)Device.Viewport.Height / _backgroundTexture.Height;
                viewportRectangle = new Rectangle((int)(Device.Viewport.Width / 2f - (_backgroundTexture.Width * scale / 2f)), (int)(Device.Viewport.Height / 2f - (_backgroundTexture.Height * scale / 2f)), (int)(_backgroundTexture.Width * scale), (int)(_backgroundTexture.Height * scale));
            }
            else
            {
                viewportRectangle = new Rectangle(0, 0, Device.Viewport.Width, Device.Viewport.Height);
            }

            // Draw background texture
            ScreenManager.SpriteBatch.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.SaveState);
            // The alpha follows the transition, so the background fades with its own screen but
            // not with the screens above it.
            ScreenManager.SpriteBatch.Draw(_backgroundTexture, viewportRectangle, new Color(255, 255, 255, TransitionAlpha));
            ScreenManager.SpriteBatch.End();
        }

        #endregion
    }
}
