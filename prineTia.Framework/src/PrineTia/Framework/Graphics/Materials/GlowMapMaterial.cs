using System;
using System.ComponentModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics.Materials
{
    /// <summary>
    /// A material that is glow mapped.
    /// </summary>
    [DisplayName("Glow Map Material")]
    [XmlSerializable]
    public class GlowMapMaterial : PhongMaterial
    {
        // Textures
        private string _glowTextureName = string.Empty;

        /// <summary>
        /// Gets or sets the name of the texture used to specify the glow colors.
        /// </summary>
        [DisplayName("Glow Map Texture")]
        [Description("Name of the glow map texture used to modify the glow color of the material.")]
        [Category("Glow Map")]
        [ReloadOnSet]
        public string GlowTextureName
        {
            get { return _glowTextureName; }
            set { _glowTextureName = value; }
        }

        /// <summary>
        /// Create the material.
        /// </summary>
        public GlowMapMaterial() : base() { }

        /// <summary>
        /// Create the material from another material.
        /// </summary>
        /// <param name="material">Material to copy parameters from.</param>
        public GlowMapMaterial(GlowMapMaterial material) : base(material)
        {
            _glowTextureName = material._glowTextureName;
        }

        /// <summary>
        /// Load any needed content from the content pipeline and request Effect instances from the EffectManager.
        /// </summary>
        /// <param name="device">Device to draw to.</param>
        /// <param name="content">Content manager to use to load content.</param>
        public override void LoadContent(GraphicsDevice device, ContentManager content)
        {
            // The effect is chosen only when this exact type is being loaded, so a subclass can
            // set its own effect first and this line will not overwrite it.
            if (this.GetType() == typeof(GlowMapMaterial))
            {
                MaterialEffect = EffectManager.GetEffect(@"Shaders\GlowMap", device, content);
            }

            // Load the texture
            try
            {
                // An empty name binds a null texture instead of loading anything, so the material
                // still works without a glow map.
                MaterialEffect.Parameters["glowTexture"].SetValue(_glowTextureName == string.Empty ? null : content.Load<Texture2D>(_glowTextureName));
            }
            catch (Exception e)
            {
                // A failed load is rethrown naming the texture, with the original as the inner
                // exception.
                throw new Exception("The texture named " + _glowTextureName + " could not be loaded.", e);
            }

            // The base loads after the glow texture is bound, so the effect chosen above is
            // already in place when the base uses it.
            base.LoadContent(device, content);
        }
    }
}
