using System.ComponentModel;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using PrineTia.Framework;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics.Materials
{
    /// <summary>
    /// Stores information about how to shade an individual model.
    /// </summary>
    [XmlSerializable]
    public abstract class Material
    {

        #region Fields

        /// <summary>
        /// Defaults used until a setter or a copy changes them; LoadContent pushes them to the
        /// effect once it exists.
        /// </summary>
        private float _alpha = 1;
        private float _specularPower = 10;
        private float _specularIntensity = 1;
        private Effect _materialEffect;

        #endregion

        #region Properties

        /// <summary>
        /// Allows direct access to the material effect used by the material.
        /// This is generally only used internally.
        /// </summary>
        [XmlIgnore()]
        [Browsable(false)]
        public Effect MaterialEffect
        {
            // Stays null until a derived LoadContent assigns it, so the property setters only push
            // values to the shader after loading.
            get { return _materialEffect; }
            protected set { _materialEffect = value; }
        }

        /// <summary>
        /// Alpha value of the material.  [0.0f, 1.0f]
        /// </summary>
        [Category("Material")]
        [DisplayName("Alpha")]
        [Description("Alpha value of the material.  [0.0f, 1.0f]")]
        public float Alpha
        {
            get { return _alpha; }
            set
            {
                // Out-of-range input is clamped, not rejected: 1.5 is stored as 1 and -0.2 as 0.
                _alpha = MathHelper.Clamp(value, 0, 1);
                // Before loading there is no effect yet; the value is kept here and sent by
                // LoadContent.
                if (_materialEffect != null)
                    _materialEffect.Parameters["alpha"].SetValue(_alpha);
            }
        }

        /// <summary>
        /// Specular power of the material.  [1.0f, 100.0f]
        /// </summary>
        [Category("Material")]
        [DisplayName("Specular Power")]
        [Description("Specular power of the material.  [1.0f, 100.0f]")]
        public float SpecularPower
        {
            get { return _specularPower; }
            set
            {
                // Clamped to [1, 100], so 0 is stored as 1 and 250 as 100.
                _specularPower = MathHelper.Clamp(value, 1, 100);
                if (_materialEffect != null)
                    _materialEffect.Parameters["specularPower"].SetValue(_specularPower);
            }
        }

        /// <summary>
        /// Specular intensity of the material.  [0.0f, 100.0f]
        /// </summary>
        [Category("Material")]
        [DisplayName("Specular Intensity")]
        [Description("Specular intensity of the material.  [0.0f, 100.0f]")]
        public float SpecularIntensity
        {
            get { return _specularIntensity; }
            set
            {
                // Clamped to [0, 100], so a negative intensity is stored as 0.
                _specularIntensity = MathHelper.Clamp(value, 0, 100);
                if (_materialEffect != null)
                    _materialEffect.Parameters["specularIntensity"].SetValue(_specularIntensity);
            }
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Constructs a new <see cref="Material"/> object.
        /// </summary>
        public Material()
        {
        }

        /// <summary>
        /// Clones a <see cref="Material"/> object.
        /// </summary>
        /// <param name="material">The material to clone.</param>
        public Material(Material material)
        {
            // The copy refers to the same Effect instance, so unloading either material disposes
            // the effect both use.
            _materialEffect = material._materialEffect;
            _alpha = material._alpha;
            _specularPower = material._specularPower;
            _specularIntensity = material._specularIntensity;
        }

        #endregion

        #region Loading and Unloading

        /// <summary>
        /// Loads texture and parameter data from disk.
        /// </summary>
        /// <param name="device">The <see cref="GraphicsDevice"/> object used to manage graphics resources.</param>
        /// <param name="content">The <see cref="ContentManager"/> object used to load content.</param>
        public virtual void LoadContent(GraphicsDevice device, ContentManager content)
        {
            // Requires MaterialEffect to be set already; derived classes assign it and then call
            // this last.
            _materialEffect.Parameters["alpha"].SetValue(_alpha);
            _materialEffect.Parameters["specularPower"].SetValue(_specularPower);
            _materialEffect.Parameters["specularIntensity"].SetValue(_specularIntensity);
        }

        /// <summary>
        /// Unloads texture and effect data.
        /// </summary>
        public virtual void UnloadContent()
        {
            // Nothing was loaded, so there is nothing to dispose.
            if (_materialEffect != null)
                _materialEffect.Dispose();
        }

        #endregion
    }
}
