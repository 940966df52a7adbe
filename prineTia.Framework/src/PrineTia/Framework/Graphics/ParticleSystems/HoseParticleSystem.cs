using System;
using System.ComponentModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics.ParticleSystems
{
    /// <summary>
    /// Represnts a hose that emit particles in the direction it is pointing.
    /// </summary>
    [DisplayName("Hose Particle System")]
    [XmlSerializable]
    public class HoseParticleSystem : ParticleSystem
    {
        #region Field Region

        /// <summary>
        /// Randomness in the direction in which particles are emitted.
        /// </summary>
        private float _focus = 0.5f;

        /// <summary>
        /// Speed the particles are emitted.
        /// </summary>
        private float _speed = 1.0f;

        #endregion

        #region Property Region

        /// <summary>
        /// Randomness in the direction in which particles are emitted (0 - 1).
        /// </summary>
        [Category("Hose Particle System")]
        [DisplayName("Focus")]
        [Description("Randomness in direction in which particles are emitted [0.0f, 1.0f].")]
        public float Focus
        {
            get { return _focus; }
            // Focus scales the random offset added to the direction; 0 sends every particle
            // straight along the hose.
            set { _focus = MathHelper.Clamp(value, 0.0f, 1.0f); }
        }

        /// <summary>
        /// Speed at which the paticle are emitted.
        /// </summary>
        [DisplayName("Speed")]
        [Category("Hose Particle System")]
        [Description("Speed at which particles are emitted.")]
        public float Speed
        {
            get { return _speed; }
            set { _speed = value; }
        }

        #endregion

        #region Constructor Region

        /// <summary>
        /// Default constructor.
        /// </summary>
        public HoseParticleSystem()
            : base()
        {
            // Rotating by -π/2 about X turns the local +Z emission axis to point up, so a new hose
            // sprays upward.
            OrientationX = -MathHelper.PiOver2;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="alphaMapName">Name of the alpha map texture to use for the particles across.  This
        /// is the specular channel of the final image.</param>
        public HoseParticleSystem(string alphaMapName)
            : base(alphaMapName)
        {
            OrientationX = -MathHelper.PiOver2;
        }

        /// <summary>
        /// Copy Constructor.
        /// </summary>
        /// <param name="particleSystem">HoseParticleSystem object used as the source for copying.</param>
        public HoseParticleSystem(HoseParticleSystem particleSystem)
            : base(particleSystem)
        {
            // Orientation is not set here and is left to the base copy constructor.
            _focus = particleSystem._focus;
            _speed = particleSystem._speed;
        }

        #endregion

        #region Method Region

        /// <summary>
        /// Emits the particles in the direction the hose is pointing with random variations based on the focus.
        /// </summary>
        /// <param name="count">Number of particles to emit.</param>
        protected override void EmitParticles(int count)
        {
            // Find emission direction.
            Vector3 orientation = Vector3.Transform(Vector3.UnitZ,
                Matrix.CreateRotationZ(Orientation.Z) *
                Matrix.CreateRotationY(Orientation.Y) *
                Matrix.CreateRotationX(Orientation.X));
            orientation.Normalize();

            for (int i = 0; i < count; i++)
            {
                Particle particle = new Particle();
                // Each component is offset by a value in [-1.00, 0.99] times focus; for example,
                // focus 0.5 gives offsets of up to ±0.5 before normalizing.
                Vector3 particleDirection = orientation + new Vector3(((float)Rand.Next(-100, 100) / 100) * _focus, ((float)Rand.Next(-100, 100) / 100) * _focus, ((float)Rand.Next(-100, 100) / 100) * _focus);
                // Normalizing keeps the speed equal to _speed no matter how large the offset is.
                particleDirection.Normalize();
                particle.Position = AbsolutePosition;
                particle.Velocity = particleDirection * _speed;
                // A random head start of up to 0.02 staggers the particles so a burst does not age
                // in lockstep.
                particle.Age += (float)Rand.NextDouble() / 50;

                AddParticle(particle);
            }
        }

        #endregion
    }
}
