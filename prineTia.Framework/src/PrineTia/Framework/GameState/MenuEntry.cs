using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using PrineTia.Framework.UI;

namespace PrineTia.Framework.GameState
{
    /// <summary>
    /// Helper class represents a single entry in a MenuScreen. By default this
    /// just draws the entry text string, but it can be customized to display menu
    /// entries in different ways. This also provides an event that will be raised
    /// when the menu entry is selected.
    /// </summary>
    public class MenuEntry
    {
        #region Fields

        /// <summary>
        /// The text string.
        /// </summary>
        private TextString _textString;

        /// <summary>
        /// The screen that owns this menu entry.
        /// </summary>
        private MenuScreen _screen;

        /// <summary>
        /// Tracks a fading selection effect on the entry.
        /// </summary>
        /// <remarks>
        /// The entries transition out of the selection effect when they are deselected.
        /// </remarks>
        private float _selectionFade;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the menu entry text.
        /// </summary>
        public string Text
        {
            get { return _textString.Text; }
            set { _textString.Text = value; }
        }

        /// <summary>
        /// Gets if the entry is focused.
        /// </summary>
        public bool IsFocused
        {
            // Focus is read from the text element's state, not tracked by this class.
            get { return _textString.State == PrineTia.Framework.UI.Element.ElementState.Focused; }
        }

        #endregion

        #region Events

        /// <summary>
        /// Event raised when this menu entry is highlighted.
        /// </summary>
        public event EventHandler Highlighted;

        /// <summary>
        /// Invoke the Highlighted event.
        /// </summary>
        public virtual void InvokeHighlighted()
        {
            if (Highlighted != null)
            {
                Highlighted(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Event raised when this menu entry is selected.
        /// </summary>
        public event EventHandler Selected;

        /// <summary>
        /// Invoke the Selected event.
        /// </summary>
        public virtual void InvokeSelected()
        {
            if (Selected != null)
            {
                Selected(this, EventArgs.Empty);
            }
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Creates a new MenuEntry.
        /// </summary>
        public MenuEntry(string text, MenuScreen screen)
        {
            // Create a text string
            _textString = new TextString(screen.FontName);
            _textString.Text = text;
            _textString.IsShadowEnabled = true;
            // A click on the text raises Selected in the same way keyboard selection does.
            _textString.Clicked += (a, b) => InvokeSelected();

            // Store the menu screen
            _screen = screen;
        }

        /// <summary>
        /// Load the content.
        /// </summary>
        /// <param name="content">Content manager to use to load content.</param>
        public virtual void LoadContent(ContentManager content)
        {
            _textString.LoadContent(content);
            // Setting the text again after the font loads lets the text element recompute anything
            // that depends on the font; before LoadContent no font was available.
            _textString.Text = _textString.Text;
        }

        /// <summary>
        /// Unload the content.
        /// </summary>
        public virtual void UnloadContent()
        {
            if (_textString != null)
            {
                _textString.UnloadContent();
            }
        }

        #endregion

        #region Update and Draw

        /// <summary>
        /// Updates the menu entry.
        /// </summary>
        public virtual void Update(GameTime gameTime, bool isSelected,
                                                Vector2 position)
        {
            // Change fade amount
            float fadeSpeed = (float)gameTime.ElapsedGameTime.TotalSeconds * 4;
            // The fade moves at 4 per second, reaching 0 or 1 in a quarter second. For example, at
            // 60 fps each frame changes it by about 0.067.
            if (isSelected)
            {
                _selectionFade = Math.Min(_selectionFade + fadeSpeed, 1);
            }
            else
            {
                _selectionFade = Math.Max(_selectionFade - fadeSpeed, 0);
            }

            // Set colors
            _textString.Color = isSelected ? _screen.MenuEntrySelectedColor : _screen.MenuEntryColor;

            // Animate entries
            float pulsate = (float)Math.Sin(gameTime.TotalGameTime.TotalSeconds * 6) + 1;
            // The sine plus one gives a value from 0 to 2, so a fully faded-in entry scales
            // between 1.0 and 1.1 at about 0.95 Hz; a deselected entry stays at 1.0.
            _textString.ScaleX = _textString.ScaleY = 1 + (pulsate * 0.05f) * _selectionFade;

            // Fade entries in and out when they are added and removed
            _textString.Color = new Color(_textString.Color.R, _textString.Color.G, _textString.Color.B,
                                                    _screen.TransitionAlpha);
            // The shadow alpha follows the screen transition too, or the shadow would stay visible
            // while the text fades.
            _textString.ShadowColor = new Color(_textString.ShadowColor.R, _textString.ShadowColor.G, _textString.ShadowColor.B,
                _screen.TransitionAlpha);

            // Set position and update
            _textString.Position = position;
            _textString.Update(gameTime);
        }

        /// <summary>
        /// Draws the menu entry. This can be overridden to customize the appearance.
        /// </summary>
        public virtual void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            _textString.Draw(gameTime, spriteBatch);
        }

        ///<summary>
        /// Get the height of the menu entry.
        /// </summary>
        public virtual int GetHeight()
        {
            // The height is one line of the font, whatever the current pulse scale is.
            return _textString.Font.LineSpacing;
        }

        #endregion
    }
}
