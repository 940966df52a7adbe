#region -------------------------------- USING DIRECTIVES --------------------------------

using Microsoft.Xna.Framework;
using System;
using System.ComponentModel;

using PrineTia.Framework.Design;

#endregion

namespace PrineTia.Framework.Graphics.ParticleSystems
{
    /// <summary>
    /// A particle system that simulates an explosion.
    /// </summary>
    [XmlSerializable]
    [DisplayName("Explosion Particle System")]
    public class ExplosionParticleSystem : ParticleSystem
    {
        #region -------------------------------- PROPERTIES --------------------------------
        
        #region Public Properties

        /// <summary>
        /// Speed at which particles are emitted.
        /// </summary>
        [Category("Explosion Particle System")]
        [Description("Speed at which particles are emitted.")]
        [DisplayName("Speed")]
        public float Speed
        {
            get { return _speed; }
            set { _speed = value; }
        }
        
        #endregion
        
        /// <summary>
        /// Speed at which to emit particles.
        /// </summary>
        private float _speed = 1;
        
        #endregion
        #region -------------------------------- METHODS --------------------------------

        #region Public Methods

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ExplosionParticleSystem() {}

        /// <summary>
        /// Constructs a new ExplosionParticleSystem.
        /// </summary>
        /// <param name="alphaMapName">Name of the texture to use as an alpha map for the particle system.</param>
        public ExplosionParticleSystem(string alphaMapName)
            : base(alphaMapName) {}

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="particleSystem">ExplosionParticleSystem to copy from.</param>
        public ExplosionParticleSystem(ExplosionParticleSystem particleSystem)
            : base(particleSystem)
        {
            _speed = particleSystem._speed;
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Emits <paramref name="count"/> number of particles.
        /// </summary>
        /// <param name="count">Number of particles to emit.</param>
        protected override void EmitParticles(int count)
        {
            // Emit each particle.
            for (int i = 0; i < count; i++)
            {
                // Spawn a new particle.
                Particle particle = new Particle();

                // Each component is in [-1, 0.99] in steps of 0.01. Normalizing gives a unit
                // direction, except that a zero vector, which is possible when all three
                // components are 0, yields NaN.
                Vector3 direction = new Vector3(Rand.Next(-100, 100) / 100f, Rand.Next(-100, 100) / 100f, Rand.Next(-100, 100) / 100f);
                direction.Normalize();

                particle.Position = AbsolutePosition;
                // The result is length-scaled by Speed, so a negative Speed points particles
                // inward.
                particle.Velocity = direction * _speed;
                // Adds up to 0.02 s of random starting age, so particles emitted together are not
                // perfectly in step.
                particle.Age += (float)Rand.NextDouble() / 50;

                // Add the particle to the system.
                AddParticle(particle);
            }
        }

        #endregion

        #endregion
    }
}
