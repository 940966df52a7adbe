using System;
using System.ComponentModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics.Materials
{
    /// <summary>
    /// Implements phong shading using a phong material.
    /// Uses the Shaders/Phong effect.
    /// </summary>
    [XmlSerializable]
    [DisplayName("Phong Material")]
    public class PhongMaterial : Material
    {
        #region Fields

        /// <summary>
        /// Grey, fully opaque specular color until one is set.
        /// </summary>
        private Vector4 _specularColor = new Vector4(.5f, .5f, .5f, 1);
        private string _diffuseTextureName = String.Empty;

        #endregion

        #region Properties

        /// <summary>
        /// Specular color of the material
        /// </summary>
        [Category("Phong")]
        [DisplayName("Specular Color")]
        [Description("Specular color of the material")]
        [Editor(typeof(XNAColorEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [TypeConverter(typeof(XNAColorConverter))]
        public Color SpecularColor
        {
            // Built from the stored Vector4 on every read, so changing the returned Color has no
            // effect until it is assigned back.
            get { return new Color(_specularColor); }
            set
            {
                _specularColor = value.ToVector4();
                // Before loading, the value is only stored; LoadContent sends it to the effect.
                if (MaterialEffect != null)
                    MaterialEffect.Parameters["specularColor"].SetValue(_specularColor);
            }
        }

        /// <summary>
        /// Name of the texture used to specify the diffuse colors of the material.
        /// </summary>
        [Category("Phong")]
        [DisplayName("Diffuse Texture")]
        [Description("Name of the texture used to specify the diffuse colors of the material.")]
        [ReloadOnSet]
        public string DiffuseTextureName
        {
            // An empty name means no diffuse texture. Changing it only takes effect on the next
            // LoadContent.
            get { return _diffuseTextureName; }
            set { _diffuseTextureName = value; }
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Constructs a new <see cref="PhongMaterial"/> object.
        /// </summary>
        public PhongMaterial()
        {
        }

        /// <summary>
        /// Clones a <see cref="PhongMaterial"/> object.
        /// </summary>
        /// <param name="phongMaterial">The material to clone.</param>
        public PhongMaterial(PhongMaterial phongMaterial)
            : base(phongMaterial)
        {
            // Texture names are copied, not loaded textures; the copy must run LoadContent itself.
            _specularColor = phongMaterial._specularColor;
            _diffuseTextureName = phongMaterial._diffuseTextureName;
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
            if (GetType() == typeof(PhongMaterial))
                MaterialEffect = EffectManager.GetEffect("Shaders\\Phong", device, content);
            // set effect parameters
            MaterialEffect.Parameters["specularColor"].SetValue(_specularColor);

            // Only the empty string means "no texture". A null name still goes to content.Load and
            // ends up in the wrapped exception below.
            try
            {
                // An empty name binds null to the texture parameter and skips loading.
                MaterialEffect.Parameters["diffuseTexture"].SetValue(
                    (_diffuseTextureName == String.Empty) ? null :
                     content.Load<Texture2D>(_diffuseTextureName)); ;
            }
            catch (Exception e)
            {
                // Rethrown with the texture name added; the original error is kept as the inner
                // exception.
                throw new Exception("The texture named " + _diffuseTextureName +
                    " could not be loaded.", e);
            }

            // Runs last so the shared alpha and specular values reach whichever effect is now
            // assigned.
            base.LoadContent(device, content);
        }

        #endregion
    }
}
