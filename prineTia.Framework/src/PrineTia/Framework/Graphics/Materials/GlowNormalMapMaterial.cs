using System;
using System.ComponentModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics.Materials
{
	[DisplayName("Glow and Normal Map Material")]
	[XmlSerializable]
	public class GlowNormalMapMaterial : NormalMapMaterial
	{
		#region Fields
		
		/// <summary>
		/// Name of the texture asset to use for the glow map.
		/// </summary>
		private string _glowTextureName = string.Empty;
		
		#endregion

		#region Properties

		[DisplayName("Glow Map Texture")]
		[Description("Name of the glow map texture used to modify the glow color of the material.")]
		[Category("Glow Normal Map")]
		[ReloadOnSet]
		public string GlowTextureName
		{
			get { return _glowTextureName; }
			set { _glowTextureName = value; }
		}
		#endregion

		#region Constructors
		
		/// <summary>
		/// Creates an empty glow normal map material.
		/// </summary>
		public GlowNormalMapMaterial()
		{
		}

		/// <summary>
		/// Create a copy of the given glow normal map material.
		/// </summary>
		/// <param name="material">Glow normal material to copy.</param>
		public GlowNormalMapMaterial(GlowNormalMapMaterial material) : base(material)
		{
			_glowTextureName = material._glowTextureName;
		}
		#endregion

		public override void LoadContent(GraphicsDevice device, ContentManager content)
		{
			// Reload the effect if this is an instance of this material and not derived from it.
			if (GetType() == typeof(GlowNormalMapMaterial))
				MaterialEffect = EffectManager.GetEffect(@"Shaders\GlowNormalMap", device, content);

			// Load the glow map texture.
			try
			{
				// An empty name sets a null texture instead of trying to load an asset.
				MaterialEffect.Parameters["glowTexture"].SetValue(_glowTextureName == string.Empty ? null : content.Load<Texture2D>(_glowTextureName));
			}
			catch (Exception exc)
			{
				throw new Exception("The texture named " + _glowTextureName + " could not be loaded.", exc);
			}

			// The base class runs after the glow parameter is set, and it works on the same
			// MaterialEffect chosen above.
			base.LoadContent(device, content);
		}
	}
}
