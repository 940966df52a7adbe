/*
 * Adds a glow texture to the specular/normal-map material. LoadContent chooses the shader only
 * when the object is exactly this type, leaving subclasses to set their own effect first. It then
 * binds the glow texture, or null when no name is given, before passing to the base class for the
 * remaining parameters. The texture name can be edited as a property.
 */
using System;
using System.ComponentModel;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics.Materials
{
    /// <summary>
    /// Material effect for glow, specular, and normal map effects.
    /// </summary>
    [XmlSerializable]
    [DisplayName("Glow, Specular, and Normal Map Material")]
    public class GlowSpecularNormalMapMaterial : SpecularNormalMapMaterial
    {
        #region Attributes
        /// <summary>
        /// An empty name means no glow map; LoadContent then sets the shader parameter to null.
        /// </summary>
        string _glowTextureName = string.Empty;
        #endregion

        #region Properties
        [Category("Glow Specular Normal Map"), Description("Name of the glow map texture used to modify the glow color of the material."), DisplayName("Glow Map Texture")]
        [ReloadOnSet]
        public string GlowTextureName
        {
            get { return _glowTextureName; }
            set { _glowTextureName = value; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Default Constructor
        /// </summary>
        public GlowSpecularNormalMapMaterial()
        {
        }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        /// <param name="material">GlowSpecularNormalMapMaterial to copy from</param>
        public GlowSpecularNormalMapMaterial(GlowSpecularNormalMapMaterial material)
            : base(material)
        {
            _glowTextureName = material._glowTextureName;
        }

        /// <summary>
        /// Load the necessary content references for this object.  Load the texture that this effect uses for the glow attribute, and the shader.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="content"></param>
        public override void LoadContent(GraphicsDevice device, ContentManager content)
        {
            // Load the GlowSpecularNormalMap shader if GetType is referencing this object.  If GetType does not equal this type then
            // some child object is trying to assign the value of the shader and possibly a different texture value for the material.
            if (GetType() == typeof(GlowSpecularNormalMapMaterial))
                MaterialEffect = EffectManager.GetEffect( @"Shaders\GlowSpecularNormalMap", device, content);

            try
            {
                // If _glowTextureName is empty assign null to the param, otherwise attempt content load.
                MaterialEffect.Parameters["glowTexture"].SetValue(_glowTextureName == string.Empty ? null : content.Load <Texture2D> ( _glowTextureName));
            }
            catch (Exception ex)
            {
                // Every failure in the block is reported with the texture name, and the original
                // exception is kept as the inner exception.
                throw new Exception("The texture named " + _glowTextureName + " could not be loaded.", ex);
            }

            // The base runs after the effect is chosen and the glow texture is bound.
            base.LoadContent(device, content);
        }
        #endregion
    }
}
