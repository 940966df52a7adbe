/*
 * Reads a NormalMapMaterial from compiled content. The fields come off the stream in a fixed order
 * that must match the order in which they were written.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using PrineTia.Framework.Graphics.Materials;

namespace PrineTia.Framework.Pipeline
{
	public class NormalMapMaterialReader : ContentTypeReader<NormalMapMaterial>
	{
		protected override NormalMapMaterial Read(ContentReader input, NormalMapMaterial existingInstance)
		{
			// existingInstance is ignored, so each call builds a fresh material.
			NormalMapMaterial material = new NormalMapMaterial();
			
			// Read material properties.
			material.Alpha = input.ReadObject<float>();
			material.DiffuseTextureName = input.ReadObject<string>();
			material.SpecularColor = input.ReadObject<Color>();
			material.SpecularIntensity = input.ReadObject<float>();
			material.SpecularPower = input.ReadObject<float>();

			material.NormalTextureName = input.ReadObject<string>();

			return material;
		}
	}
}
