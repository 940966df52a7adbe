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
    /// Material that is normal mapped and reflective.
    /// </summary>
    [XmlSerializable]
    [DisplayName("Reflective Normal Map Material")]
    public class ReflectiveNormalMapMaterial : NormalMapMaterial
    {
        // Textures
        private string _reflectionTextureName = string.Empty;

        /// <summary>
        /// Gets or sets the name of the texture containing the reflection colors.
        /// </summary>
        [DisplayName("Reflection Texture")]
        [Description("Name of the cube texture used to specify the reflection colors of the material.")]
        [Category("Reflective Normal Map")]
        [ReloadOnSet]
        public string ReflectionTextureName
        {
            get { return _reflectionTextureName; }
            set { _reflectionTextureName = value; }
        }

        /// <summary>
        /// Create the material.
        /// </summary>
        public ReflectiveNormalMapMaterial() : base() { }

        /// <summary>
        /// Create the material from another material.
        /// </summary>
        /// <param name="reflectiveNormalMapMaterial">Material to copy parameters from.</param>
        public ReflectiveNormalMapMaterial(ReflectiveNormalMapMaterial reflectiveNormalMapMaterial)
            : base(reflectiveNormalMapMaterial)
        {
            _reflectionTextureName = reflectiveNormalMapMaterial._reflectionTextureName;
        }

        /// <summary>
        /// Load any needed content from the content pipeline and request Effect instances from the EffectManager.
        /// </summary>
        /// <param name="device">Device to draw to.</param>
        /// <param name="content">Content manager to use to load content.</param>
        public override void LoadContent(GraphicsDevice device, ContentManager content)
        {
            // The effect is assigned only for this exact type, so a subclass's chosen effect is
            // not overwritten.
            if (this.GetType() == typeof(ReflectiveNormalMapMaterial))
            {
                MaterialEffect = EffectManager.GetEffect(@"Shaders\ReflectiveNormalMap", device, content);
            }

            // Load the texture
            try
            {
                // A cube texture is required here. An empty name binds null and loads nothing.
                MaterialEffect.Parameters["reflectionTexture"].SetValue(_reflectionTextureName == string.Empty ? null : content.Load<TextureCube>(_reflectionTextureName));
            }
            catch (Exception e)
            {
                // A failed load is rethrown naming the texture, with the original as the inner
                // exception.
                throw new Exception("The texture named " + _reflectionTextureName + " could not be loaded.", e);
            }

            // The base runs after the reflection texture is set, so it sees the effect chosen
            // above.
            base.LoadContent(device, content);
        }
    }
}
