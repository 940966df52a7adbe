using System;
using System.ComponentModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics.Materials
{
    /// <summary>
    /// Implements phong shading using a specular and normal map material.
    /// Uses the Shaders/SpecularNormalMap effect.
    /// </summary>
    [XmlSerializable]
    [DisplayName("Specular and Normal Map Material")]
    public class SpecularNormalMapMaterial : NormalMapMaterial
    {
        #region Fields

        /// <summary>
        /// An empty name means no specular map.
        /// </summary>
        private string _specularTextureName = String.Empty;

        #endregion

        #region Properties

        /// <summary>
        /// Name of the specular map texture used to modify the specular color of the material.
        /// </summary>
        [Category("Specular Normal Map")]
        [DisplayName("Specular Map Texture")]
        [Description("Name of the specular map texture used to modify the specular color of the material.")]
        [ReloadOnSet]
        public string SpecularTextureName
        {
            // Only read during LoadContent, so a change needs a reload.
            get { return _specularTextureName; }
            set { _specularTextureName = value; }
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Constructs a new <see cref="SpecularNormalMapMaterial"/> object.
        /// </summary>
        public SpecularNormalMapMaterial()
        {
        }

        /// <summary>
        /// Clones a <see cref="SpecularNormalMapMaterial"/> object.
        /// </summary>
        /// <param name="material">The material to clone.</param>
        public SpecularNormalMapMaterial(SpecularNormalMapMaterial material)
            : base(material)
        {
            // The inherited texture names and settings are copied by the base constructors.
            _specularTextureName = material._specularTextureName;
        }

        #endregion

        #region Loading and Unloading

        /// <summary>
        /// Loads texture and parameter data from disk.
        /// </summary>
        /// <param name="device">The <see cref="GraphicsDevice"/> object used to manage graphics resources.</param>
        /// <param name="content">The <see cref="ContentManager"/> object used to load the effect and textures.</param>
        public override void LoadContent(GraphicsDevice device, ContentManager content)
        {
            // load the material effect
            if (GetType() == typeof(SpecularNormalMapMaterial))
                MaterialEffect = EffectManager.GetEffect("Shaders\\SpecularNormalMap", device, content);

            // load the specular map texture
            try
            {
                // The base LoadContent calls are the only other place effects get loaded, and each
                // loads only for its exact type, so this shader is kept.
                MaterialEffect.Parameters["specularTexture"].SetValue(
                    (_specularTextureName == String.Empty) ? null :
                     content.Load<Texture2D>(_specularTextureName)); ;
            }
            catch (Exception e)
            {
                // Rethrown with the texture name added; the cause stays as the inner exception.
                throw new Exception("The texture named " + _specularTextureName +
                    " could not be loaded.", e);
            }

            // Sets the normal, diffuse and specular color parameters next, then the shared alpha
            // and specular values.
            base.LoadContent(device, content);
        }

        #endregion
    }
}
