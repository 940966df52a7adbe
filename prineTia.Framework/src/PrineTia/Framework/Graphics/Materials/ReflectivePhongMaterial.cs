using System;
using System.ComponentModel;
using Microsoft.Xna.Framework;

using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics.Materials
{
    /// <summary>
    /// Class that defines a material for an object - specifically allows for specification of
    /// textures for the object's diffuse and specular channels.
    /// </summary>
    [XmlSerializable]
    [DisplayName("Reflective Phong Material")]
    public class ReflectivePhongMaterial : PhongMaterial
    {
        #region Field Region

        /// <summary>
        /// The name of the texture cube used to represent the material's reflection colors.
        /// </summary>
        string _reflectionTextureName = string.Empty;

        #endregion

        #region Property Region

        /// <summary>
        /// The name of the texture cube used to represent the material's reflection colors.
        /// </summary>
        [ReloadOnSet]
        [Description("Name of the cube texture used to specify the reflection colors of the material.")]
        [DisplayName("Reflection Texture")]
        [Category("Reflective Phong")]
        public string ReflectionTextureName
        {
            get { return _reflectionTextureName; }
            set { _reflectionTextureName = value; }
        }

        #endregion

        #region Constructor Region

        /// <summary>
        /// Constructor.
        /// </summary>
        public ReflectivePhongMaterial()
            : base()
        {
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="reflectivePhongMaterial">ReflectivePhongMaterial object to copy from.</param>
        public ReflectivePhongMaterial(ReflectivePhongMaterial reflectivePhongMaterial)
            : base(reflectivePhongMaterial)
        {
            _reflectionTextureName = reflectivePhongMaterial._reflectionTextureName;
        }

        #endregion

        #region Method Region

        public override void LoadContent(GraphicsDevice device, Microsoft.Xna.Framework.Content.ContentManager content)
        {
            // Only the exact type loads its own shader, so subclasses can assign their own effect
            // before calling this method.
            if (GetType() == typeof(ReflectivePhongMaterial))
            {
                MaterialEffect = EffectManager.GetEffect(@"Shaders\ReflectivePhong", device, content);
            }
            try
            {
                // An empty name clears the reflection texture instead of trying to load an asset
                // named "".
                MaterialEffect.Parameters["reflectionTexture"].SetValue(_reflectionTextureName == string.Empty ? null : content.Load<TextureCube>(_reflectionTextureName));
            }
            catch (Exception e)
            {
                throw new Exception("The texture named " + _reflectionTextureName + " could not be loaded.", e);
            }

            // The base load runs last, after this class's parameters are set.
            base.LoadContent(device, content);
        }

        #endregion
    }
}
