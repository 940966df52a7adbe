using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using PrineTia.Framework.UI;

namespace PrineTia.Framework.GameState
{
    /// <summary>
    /// Represents a message box screen.
    /// </summary>
    public class MessageBoxScreen : Screen
    {
        #region Events

        /// <summary>
        /// Occurs when the player accepts the message box.
        /// </summary>
        public event EventHandler<EventArgs> Accepted;

        /// <summary>
        /// Occurs when the player cancels the message box.
        /// </summary>
        public event EventHandler<EventArgs> Cancelled;

        #endregion

        #region Fields

        private string _message;
        private string _fontName;
        private TextString _textString;
        private Texture2D _background;
        /// <summary>
        /// Space around the text inside the box: 32 px on each side and 16 px above and below.
        /// </summary>
        private Vector2 _padding = new Vector2(32, 16);

        // default colors
        private Color _textColor = Color.Black;
        private Color _gradientStart = Color.LightGray;
        private Color _gradientEnd = Color.DarkGray;
        private Color _borderColor = Color.Black;

        #endregion

        /// <summary>
        /// Constructs a new message box screen.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="fontName">The font name.</param>
        public MessageBoxScreen(string message, string fontName)
        {
            _message = message;
            _fontName = fontName;
            // Both fades take 0.2 s.
            TransitionOnTime = TimeSpan.FromSeconds(.2);
            TransitionOffTime = TimeSpan.FromSeconds(.2);
            // A popup, so the screens behind it stay drawn.
            IsPopup = true;
        }

        /// <summary>
        /// Constructs a new message box screen.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="fontName">The font name.</param>
        /// <param name="textColor">The text color.</param>
        /// <param name="gradientStart">The gradient start of the background.</param>
        /// <param name="gradientEnd">The gradient end of the background.</param>
        /// <param name="borderColor">The border color.</param>
        public MessageBoxScreen(string message, string fontName, Color textColor, Color gradientStart,
            Color gradientEnd, Color borderColor)
            : this(message, fontName)
        {
            _textColor = textColor;
            _gradientStart = gradientStart;
            _gradientEnd = gradientEnd;
            _borderColor = borderColor;
        }

        #region Loading and Unloading

        /// <summary>
        /// Loads graphics content for this Screen.
        /// </summary>
        public override void LoadContent()
        {
            base.LoadContent();

            _textString = new TextString(_fontName);
            // Starts fully transparent; Update sets the alpha to the transition alpha on every
            // frame.
            _textString.Color = new Color(_textColor.R, _textColor.G, _textColor.B, (byte)0);
            // Clicking the text counts as accepting: the handler raises Accepted, then closes the
            // box.
            _textString.Clicked += delegate(object sender, EventArgs e)
            {
                if (Accepted != null)
                    Accepted(this, EventArgs.Empty);
                ExitScreen();
            };
            // Loaded before the text is assigned, so DefaultSize below is measured with the font.
            _textString.LoadContent(Content);
            _textString.Text = _message;

            // generate the background texture for the message box
            _background = new Texture2D(Device, (int)(_textString.DefaultSize.X + _padding.X * 2),
                (int)(_textString.DefaultSize.Y + _padding.Y * 2), 1, TextureUsage.None, SurfaceFormat.Color);
            // Walks the buffer row by row, which matches the row-major layout SetData expects.
            int index = 0;
            // The box is sized to fit the text: 200 x 30 text gives a 264 x 62 texture.
            Color[] imageData = new Color[_background.Width * _background.Height];
            for (int j = 0; j < _background.Height; j++)
            {
                for (int i = 0; i < _background.Width; i++)
                {
                    // draw the border
                    if (i < 2 || i > _background.Width - 3 || j < 2 || j > _background.Height - 3)
                        imageData[index] = _borderColor;
                    // draw the background
                    else
                    {
                        // determine the color of the background using the y-value of the current pixel
                        float yValue = (float)j / (_background.Height - 1);
                        // The gradient runs from gradientStart at the top row to gradientEnd at
                        // the bottom row. It is linear in each channel, including alpha.
                        float yValueInverse = 1 - yValue;
                        imageData[index] = new Color(
                            (byte)(_gradientStart.R * yValueInverse + _gradientEnd.R * yValue),
                            (byte)(_gradientStart.G * yValueInverse + _gradientEnd.G * yValue),
                            (byte)(_gradientStart.B * yValueInverse + _gradientEnd.B * yValue),
                            (byte)(_gradientStart.A * yValueInverse + _gradientEnd.A * yValue));
                    }
                    // Advances once per pixel, so index always equals j * Width + i.
                    index++;
                }
            }
            // Drawn once here; the colors are fixed after loading.
            _background.SetData<Color>(imageData);
        }

        /// <summary>
        /// Unloads graphics content for this screen.
        /// </summary>
        public override void UnloadContent()
        {
            // Disposes the screen's ContentManager, which also releases the font loaded through
            // it.
            base.UnloadContent();
            if (_textString != null)
                _textString.UnloadContent();
            if (_background != null)
                _background.Dispose();
        }

        #endregion

        #region Input Events

        /// <summary>
        /// Updates input states
        /// </summary>
        public override void HandleInput()
        {
            // Accept is checked first, so if both inputs fire on one frame, only Accepted is
            // raised.
            if (InputState.MenuSelect)
            {
                // raise the accepted event, then exit the message box
                if (Accepted != null)
                    Accepted(this, EventArgs.Empty);
                ExitScreen();
            }
            else if (InputState.MenuCancel)
            {
                // raise the cancelled event, then exit the message box
                if (Cancelled != null)
                    Cancelled(this, EventArgs.Empty);
                ExitScreen();
            }
        }

        #endregion

        #region Update and Draw

        /// <summary>
        /// Updates the screen.
        /// </summary>
        /// <param name="gameTime">The current game time.</param>
        /// <param name="otherScreenHasFocus">True if another screen has focus.</param>
        /// <param name="coveredByOtherScreen">True if this screen is hidden behind another screen.</param>
        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            // Runs first so the alpha used below comes from this frame's transition progress.
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            // update the text color to fade it according to the transition progress
            _textString.Color = new Color(_textString.Color.R, _textString.Color.G, _textString.Color.B, TransitionAlpha);

            // center the text
            Vector2 viewportSize = new Vector2(Device.Viewport.Width, Device.Viewport.Height);
            // Recomputed every frame, so the box stays centred if the viewport changes. Requires
            // LoadContent to have run.
            _textString.Position = (viewportSize - _textString.Size) / 2;
            _textString.Update(gameTime);
        }

        /// <summary>
        /// Draws the screen
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            // Integer math darkens the screens behind to two-thirds of the alpha: 255 gives 170.
            ScreenManager.FadeBackground(TransitionAlpha * 2 / 3);

            // Begin drawing the screen text
            ScreenManager.SpriteBatch.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.SaveState);

            // Always draw the background despite the state
            ScreenManager.SpriteBatch.Draw(_background, _textString.Position - _padding,
                new Color(255, 255, 255, TransitionAlpha));

            // Draw each element with respect to their state
            _textString.Draw(gameTime, ScreenManager.SpriteBatch);

            // Done drawing text
            ScreenManager.SpriteBatch.End();
        }

        #endregion

    }
}
