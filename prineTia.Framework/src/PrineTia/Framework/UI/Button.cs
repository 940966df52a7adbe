/*
 * Draws one of three textures for a UI element, chosen by its current state. LoadContent loads the
 * normal, focused and clicked textures and sizes the element from the normal one. Draw picks a
 * texture by State, and UnloadContent releases all three. LoadContent must run before Draw.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace PrineTia.Framework.UI
{
    public class Button : Element
    {
        private Texture2D _normalSprite;
        private Texture2D _focusedSprite;
        private Texture2D _clickedSprite;

        /// <summary>
        /// LoadContent treats ContentNames[0], [1] and [2] as the normal, focused and clicked
        /// sprites respectively.
        /// </summary>
        public Button(string normalSprite, string focusedSprite, string clickedSprite)
            : base(normalSprite, focusedSprite, clickedSprite)
        {

        }

        public Button(Button button)
            : base(button)
        {
            // Only texture references are copied, so the copy and the source share the same
            // Texture2D objects. The content manager owns them, so UnloadContent on either only
            // drops its own references.
            _normalSprite = button._normalSprite;
            _focusedSprite = button._focusedSprite;
            _clickedSprite = button._clickedSprite;
        }

        /// <summary>
        /// LoadContent will be called betwen the creation and active use of the button. This
        /// is where the content should be loaded.
        /// </summary>
        /// <param name="content">The content manager used to load the sprites.</param>
        public override void LoadContent(ContentManager content)
        {
            base.LoadContent(content);

            // Each texture loads in its own try block, so the rethrown exception names the exact
            // sprite that failed and keeps the original as its inner exception.
            try
            {
                _normalSprite = content.Load<Texture2D>(ContentNames[0]);
            }
            catch (System.Exception e)
            {
                throw new System.Exception("The button sprite named " + ContentNames[0] + " could not be loaded.", e);
            }

            try
            {
                _focusedSprite = content.Load<Texture2D>(ContentNames[1]);
            }
            catch (System.Exception e)
            {
                throw new System.Exception("The button sprite named " + ContentNames[1] + " could not be loaded.", e);
            }

            try
            {
                _clickedSprite = content.Load<Texture2D>(ContentNames[2]);
            }
            catch (System.Exception e)
            {
                throw new System.Exception("The button sprite named " + ContentNames[2] + " could not be loaded.", e);
            }

            // Only the normal sprite sets DefaultSize: a 120 x 40 normal texture gives (120, 40)
            // even if the focused or clicked textures differ in size.
            DefaultSize = new Vector2(_normalSprite.Width, _normalSprite.Height);
        }

        /// <summary>
        /// UnloadContent will be called when the button is removed. Unload any nongraphics
        /// resources and unload the graphics resources that are specific to this button.
        /// </summary>
        public override void UnloadContent()
        {
            base.UnloadContent();

            // The null checks let UnloadContent run after a failed or skipped LoadContent without
            // throwing.
            if (_normalSprite != null)
            {
                _normalSprite = null;
            }

            if (_focusedSprite != null)
            {
                _focusedSprite = null;
            }

            if (_clickedSprite != null)
            {
                _clickedSprite = null;
            }
        }

        /// <summary>
        /// Draw the button. 
        /// </summary>
        /// <param name="spriteBatch">The spritebatch used to render this button.</param>
        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            base.Draw(gameTime, spriteBatch);

            // A null texture means LoadContent has not completed, so drawing stops with an
            // exception instead of passing null on.
            if (_normalSprite == null ||
                _focusedSprite == null ||
                _clickedSprite == null)
            {
                throw new System.Exception(
                    "The sprites must be loaded before the button can be drawn.");
            }

            switch (this.State)
            {
                case ElementState.Normal:
                    // Each case must fall between Begin and End on the SpriteBatch. An origin of
                    // Vector2.Zero makes Position the texture's top-left corner and the pivot for
                    // Orientation, and a State outside the three cases draws nothing.
                    spriteBatch.Draw(_normalSprite, this.Position, null, this.Color, this.Orientation, Vector2.Zero, this.Scale,
                        SpriteEffects.None, this.Depth);
                    break;
                case ElementState.Focused:
                    spriteBatch.Draw(_focusedSprite, this.Position, null, this.Color, this.Orientation, Vector2.Zero, this.Scale,
                        SpriteEffects.None, this.Depth);
                    break;
                case ElementState.Clicked:
                    spriteBatch.Draw(_clickedSprite, this.Position, null, this.Color, this.Orientation, Vector2.Zero, this.Scale,
                        SpriteEffects.None, this.Depth);
                    break;
            }
        }
    }
}
