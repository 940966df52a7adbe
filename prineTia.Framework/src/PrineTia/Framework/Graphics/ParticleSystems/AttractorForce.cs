using Microsoft.Xna.Framework;
using System;
using System.ComponentModel;

using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics.ParticleSystems
{
    /// <summary>
    /// A Force that attracts or repells particles based on strength and position.
    /// </summary>
    [XmlSerializable]
    [DisplayName("Attractor Force")]
    public class AttractorForce : Force
    {
        #region -------------------------------- PROPERTIES --------------------------------

        #region Public Properties

        /// <summary>
        /// Point that particles are attracted to.
        /// </summary>
        [DisplayName("Origin")]
        [Description("Point that particles are attracted to.")]
        public Vector3 Origin
        {
            get { return _origin; }
            set { _origin = value; }
        }

        /// <summary>
        /// The amount of force that is applied to attract particles.
        /// </summary>
        [DisplayName("Strength")]
        [Description("The amount of force that is applied to attract particles.")]
        public float Strength
        {
            get { return _strength; }
            // Negative strengths are clamped to zero, so this force can only attract.
            set { _strength = MathHelper.Clamp(value, 0, float.PositiveInfinity); }
        }

        #endregion

        /// <summary>
        /// Point that particles are attracted to.
        /// </summary>
        private Vector3 _origin = Vector3.Zero;

        /// <summary>
        /// The amount of force that is applied to attract particles.
        /// </summary>
        private float _strength = 1;

        #endregion
        #region -------------------------------- METHODS --------------------------------

        #region Public Methods

        public AttractorForce() { }

        public AttractorForce(Vector3 origin, float strength)
        {
            _origin = origin;
            // Goes through the property so the constructor argument is clamped the same way.
            Strength = strength;
        }

        #endregion

        #region Public Methods

        public override void Apply(Particle particle, GameTime gameTime)
        {
            // The change is (origin - p) * s / d², so its length is s / d and it is not scaled by
            // frame time. For example, with s = 1 at distance 2 the velocity changes by 0.5 per
            // Update. At the origin itself the distance is zero and no force is applied.
            float distanceSquared = (float)Math.Pow(Vector3.Distance(_origin, particle.Position), 2);
            if (distanceSquared == 0)
                return;
            particle.Velocity += (_origin - particle.Position) * _strength /
                distanceSquared;
        }

        #endregion
        
        #endregion
    }
}
