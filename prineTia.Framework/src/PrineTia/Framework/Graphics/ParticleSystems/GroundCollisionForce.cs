/*
 * A particle force that models a flat ground plane at a set height: a particle below the plane is
 * lifted back onto it, and its vertical velocity is reversed and scaled by the elasticity.
 */
using System.ComponentModel;

using Microsoft.Xna.Framework;

using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics.ParticleSystems
{
    [XmlSerializable]
    [DisplayName("Ground Collision Force")]
    public class GroundCollisionForce : Force
    {
        private float _height;
        /// <summary>
        /// The default is 1, the top of the setter's [0, 1] range; the two-argument
        /// constructor bypasses that clamp.
        /// </summary>
        private float _elasticity = 1.0f;

        [DisplayName("Ground Plane Height"), Description("Height of the xz ground plane along the y-axis.")]
        public float Height
        {
            get { return _height; }
            set { _height = value; }
        }

        [DisplayName("Elasticity"), Description("Elasticity of the ground from 0 (non-elastic) to 1 (perfectly elastic).")]
        public float Elasticity
        {
            get { return _elasticity; }
            set { _elasticity = MathHelper.Clamp(value, 0.0f, 1.0f); }
        }


        public GroundCollisionForce()
        { }

        public GroundCollisionForce(float height, float elasticity)
        {
            _height = height;
            _elasticity = elasticity;
        }

        public override void Apply(Particle particle, GameTime gameTime)
        {
            // A particle exactly at the height is left alone. For example, with height 0 and
            // elasticity 0.5, a particle at y = -0.5 with y-velocity -4 moves to y = 0 and leaves
            // at 2, while its x and z velocity stay the same.
            if (particle.Position.Y < _height)
            {
                particle.Position = particle.Position + new Vector3(0, _height - particle.Position.Y, 0);
                particle.Velocity = particle.Velocity * new Vector3(1, -_elasticity, 1);
            }
        }
    }
}
