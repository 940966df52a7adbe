/*
 * Draws one string with a SpriteFont as a UI element, optionally with a drop shadow drawn first at
 * an offset. The font name is given to the constructor and stored as the first content name.
 * LoadContent loads the font, and Draw throws until that has happened. Setting Text recomputes
 * DefaultSize from the font's measurement, but only once a font is loaded.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace PrineTia.Framework.UI
{
    /// <summary>
    /// Draws a string on screen
    /// </summary>
    public class TextString : Element
    {
        #region Attributes
        string _text = "";
        SpriteFont _font;
        bool _isShadowEnabled;
        Color _shadowColor = Color.Black;
        /// <summary>
        /// With the default offset, the shadow sits 2 pixels right of and 2 pixels below the text.
        /// </summary>
        Vector2 _shadowOffset = new Vector2(2, 2);
        #endregion

        #region Properties
        /// <summary>
        /// The text to display
        /// </summary>
        public string Text
        {
            get { return _text; }
            set
            {
                // Null becomes an empty string, so MeasureString and DrawString never get null.
                _text = value == null ? "" : value;
                if (_font != null)
                    DefaultSize = _font.MeasureString(_text);
            }
        }

        /// <summary>
        /// Font object
        /// </summary>
        public SpriteFont Font
        {
            get { return _font; }
        }

        /// <summary>
        /// Indicates whether the text should be drawn with a shadow
        /// </summary>
        public bool IsShadowEnabled
        {
            get { return _isShadowEnabled; }
            set { _isShadowEnabled = value; }
        }

        /// <summary>
        /// Color of the shadow
        /// </summary>
        public Color ShadowColor
        {
            get { return _shadowColor; }
            set { _shadowColor = value; }
        }

        /// <summary>
        /// Amount of offset for the shadows
        /// </summary>
        public Vector2 ShadowOffset
        {
            get { return _shadowOffset; }
            set { _shadowOffset = value; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="fontName">Font name to associate with the object</param>
        public TextString(string fontName)
            : base(new string[] { fontName })
        {
        }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        /// <param name="textString">TextString to copy from</param>
        public TextString(TextString textString)
            : base(textString)
        {
            _text = textString._text + "";
            // The loaded font is shared with the copy, not loaded again.
            _font = textString._font;
            _isShadowEnabled = textString._isShadowEnabled;
            _shadowColor = textString._shadowColor;
            _shadowOffset = textString._shadowOffset;
        }

        /// <summary>
        /// Loads the font referenced by the first content name
        /// </summary>
        /// <param name="content"></param>
        public override void LoadContent(ContentManager content)
        {
            base.LoadContent(content);

            try
            {
                // ContentNames[0] is the font name the constructor passed to the base.
                _font = content.Load<SpriteFont>(ContentNames[0]);
            }
            catch (Exception ex)
            {
                throw new Exception("The font named " + ContentNames[0] + " could not be loaded.", ex);
            }

            DefaultSize = _font.MeasureString(_text);
        }

        /// <summary>
        /// Draws text on the screen
        /// </summary>
        /// <param name="gameTime"></param>
        /// <param name="spriteBatch"></param>
        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            base.Draw(gameTime, spriteBatch);

            // Guards against drawing before LoadContent has loaded the font.
            if (_font == null)
                throw new Exception("The font must be set before the string can be drawn.");

            if (_isShadowEnabled)
            {
                // The shadow uses the same rotation, scale and top-left origin as the text and is
                // drawn first. Only its position and color differ, for example position (10,10)
                // with the default offset puts it at (12,12).
                spriteBatch.DrawString(_font, _text, Position + _shadowOffset,
                    _shadowColor, Orientation, Vector2.Zero, Scale, SpriteEffects.None, Depth + float.Epsilon);
            }

            spriteBatch.DrawString(_font, _text, Position,
                Color, Orientation, Vector2.Zero, Scale, SpriteEffects.None, Depth);
        }
        #endregion
    }
}
