using System;
using System.ComponentModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics.Materials
{
    /// <summary>
    /// Implements phong shading using a normal map material.
    /// Uses the Shaders/NormalMap effect.
    /// </summary>
    [XmlSerializable]
    [DisplayName("Normal Map Material")]
    public class NormalMapMaterial : PhongMaterial
    {
        #region Fields

        /// <summary>
        /// An empty name means no normal map.
        /// </summary>
        private string _normalTextureName = String.Empty;

        #endregion

        #region Properties

        /// <summary>
        /// Name of the normal map texture used to modify the normals of the mesh.
        /// </summary>
        [Category("Normal Map")]
        [DisplayName("Normal Map Texture")]
        [Description("Name of the normal map texture used to modify the normals of the mesh.")]
        [ReloadOnSet]
        public string NormalTextureName
        {
            // Only read during LoadContent, so a change needs a reload.
            get { return _normalTextureName; }
            set { _normalTextureName = value; }
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Constructs a new <see cref="NormalMapMaterial"/> object.
        /// </summary>
        public NormalMapMaterial()
        {
        }

        /// <summary>
        /// Clones a <see cref="NormalMapMaterial"/> object.
        /// </summary>
        /// <param name="normalMapMaterial">The material to clone.</param>
        public NormalMapMaterial(NormalMapMaterial normalMapMaterial)
            : base(normalMapMaterial)
        {
            // The base copy constructors also copy the diffuse and specular settings and share the
            // effect reference.
            _normalTextureName = normalMapMaterial._normalTextureName;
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
            if (GetType() == typeof(NormalMapMaterial))
                MaterialEffect = EffectManager.GetEffect("Shaders\\NormalMap", device, content);

            // load the normal map texture
            try
            {
                // The effect is assigned first (here or by a derived class) so this parameter is
                // set on the right shader. An empty name binds null.
                MaterialEffect.Parameters["normalTexture"].SetValue(
                    (_normalTextureName == String.Empty) ? null :
                     content.Load<Texture2D>(_normalTextureName)); ;
            }
            catch (Exception e)
            {
                // Adds the texture name to the error; a null name also lands here.
                throw new Exception("The texture named " + _normalTextureName +
                    " could not be loaded.", e);
            }

            // PhongMaterial skips loading its own effect here because GetType() is not
            // PhongMaterial, so the normal-map effect stays assigned.
            base.LoadContent(device, content);
        }

        #endregion
    }
}
