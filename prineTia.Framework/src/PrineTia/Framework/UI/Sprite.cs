/*
 * Draws a single texture with the element's position, colour, rotation, scale and depth, around a
 * configurable origin. The texture loads from ContentNames[0] and its size becomes DefaultSize.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace PrineTia.Framework.UI
{
    /// <summary>
    /// A sprite is a element used to draw an image.
    /// </summary>
    public class Sprite : Element
    {
        private Texture2D _sprite;

        /// <summary>
        /// The point in texture pixels that is placed at Position and used as the rotation pivot.
        /// Zero keeps Position at the top-left, while (32, 32) on a 64 x 64 texture centres it.
        /// </summary>
        private Vector2 _origin = Vector2.Zero;

        /// <summary>
        /// Origin of the sprite. Position is set from the top left of the sprite.
        /// </summary>
        public Vector2 Origin
        {
            get { return _origin; }
            set { _origin = value; }
        }

        public Sprite(string spriteName)
            : base(spriteName)
        {

        }

        public Sprite(Sprite sprite)
            : base(sprite)
        {
            // The copy shares the source's Texture2D rather than loading its own.
            _sprite = sprite._sprite;
            _origin = sprite._origin;
        }

        public override void LoadContent(ContentManager content)
        {
            base.LoadContent(content);

            try
            {
                // DefaultSize is set inside the try, so any failure is reported with the sprite's
                // name and keeps the original as its inner exception.
                _sprite = content.Load<Texture2D>(ContentNames[0]);
                DefaultSize = new Vector2(_sprite.Width, _sprite.Height);
            }
            catch (System.Exception e)
            {
                throw new System.Exception("The sprite named " + ContentNames[0] + " could not be loaded.", e);
            }
        }

        public override void UnloadContent()
        {
            base.UnloadContent();

            if (_sprite != null)
            {
                // The ContentManager owns the cached texture and may share it, so only drop the reference.
                _sprite = null;
            }
        }

        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            base.Draw(gameTime,spriteBatch);

            // Drawing before LoadContent throws, and the call must also fall between Begin and End
            // on the SpriteBatch.
            if (_sprite == null)
            {
                throw new Exception(
                    "The sprite must be loaded before it can be drawn.");
            }

            spriteBatch.Draw(_sprite, this.Position, null, this.Color, this.Orientation, _origin, this.Scale,
                        SpriteEffects.None, this.Depth);
        }
    }
}
