/*
 * Sets up a texture-only material. It picks the Matte shader effect, binds the named texture, or
 * none, to the effect's textureMap parameter, and then lets the base material finish loading.
 */
using System.ComponentModel;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics.Materials
{
    /// <summary>
    /// A matte material.
    /// </summary>
    [XmlSerializable,
    DisplayName("Matte Material")]
    public class MatteMaterial : Material
    {
        /// <summary>
        /// Empty means no texture, and LoadContent then sets textureMap to null instead of loading
        /// anything.
        /// </summary>
        private string _textureMapName = string.Empty;

        /// <summary>
        /// Name of the texture used to specify the colors of the material.
        /// </summary>
        [DisplayName("Texture Map"),
        Category("Matte"),
        Description("Name of the texture used to specify the colors of the material."),
        ReloadOnSet()]
        public string TextureMapName
        {
            get { return _textureMapName; }
            set { _textureMapName = value; }
        }

        public MatteMaterial()
            : base()
        {
            
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="matteMaterial">Matte material to copy.</param>
        public MatteMaterial(MatteMaterial matteMaterial)
            : base(matteMaterial)
        {
            _textureMapName = matteMaterial._textureMapName;
        }

        public override void LoadContent(Microsoft.Xna.Framework.Graphics.GraphicsDevice device, ContentManager content)
        {
            // Only an exact MatteMaterial loads the Matte effect; a derived type must have put an
            // effect with a textureMap parameter into MaterialEffect before this runs.
            if (this.GetType() == typeof(MatteMaterial))
            {
                MaterialEffect = EffectManager.GetEffect("Shaders\\Matte", device, content);
            }

            // Any exception here, from the texture load or the parameter lookup, is rethrown with
            // the texture's name.
            try
            {
                MaterialEffect.Parameters["textureMap"].SetValue(_textureMapName == string.Empty ? null : content.Load<Texture2D>(_textureMapName));
            }
            catch (System.Exception e)
            {
                throw new System.Exception("The texture named " + _textureMapName + " could not be loaded.", e);
            }

            // Base loading runs last, after the effect and its texture are in place.
            base.LoadContent(device, content);
        }
    }
}
