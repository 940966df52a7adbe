/*
 * Content reader that always builds a fresh PhongMaterial and ignores existingInstance. It reads
 * alpha, diffuse texture name, specular colour, specular intensity and specular power in that
 * fixed order, which must match the order in which they were written.
 */
using Microsoft.Xna.Framework.Content;

using PrineTia.Framework.Graphics.Materials;

namespace PrineTia.Framework.Pipeline
{
    public class PhongMaterialReader : ContentTypeReader<PhongMaterial>
    {
        protected override PhongMaterial Read(ContentReader input, PhongMaterial existingInstance)
        {
            PhongMaterial material = new PhongMaterial();

            material.Alpha = input.ReadObject<float>();
            material.DiffuseTextureName = input.ReadObject<string>();
            material.SpecularColor = input.ReadObject<Microsoft.Xna.Framework.Graphics.Color>();
            material.SpecularIntensity = input.ReadObject<float>();
            material.SpecularPower = input.ReadObject<float>();

            return material;
        }
    }
}
