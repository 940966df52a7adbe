using System;
using System.ComponentModel;
using Microsoft.Xna.Framework;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics.ParticleSystems
{
	[DisplayName("Repulsor Force")]
	[XmlSerializable]
	public class RepulsorForce : Force
	{
		#region Properties

		[DisplayName("Origin")]
		[Description("Point that particles are repulsed from.")]
		public Vector3 Origin
		{
			get { return _origin; }
			set { _origin = value; }
		}
		private Vector3 _origin = Vector3.Zero;

		[Description("The amount of force that is applied to repulse particles.")]
		[DisplayName("Strength")]
		public float Strength
		{
			get { return _strength; }
			// Negative strengths are clamped to zero, so the force can never become attractive.
			set { _strength = MathHelper.Clamp(value, 0, float.PositiveInfinity); }
		}
		private float _strength = 1;
		
		#endregion

		public RepulsorForce()
		{
		}

		/// <summary>
		/// Creates a new Repulsor Force.
		/// </summary>
		/// <param name="origin">Point that the particles should be repelled from.</param>
		/// <param name="strength">The strength of the force.</param>
		public RepulsorForce(Vector3 origin, float strength)
		{
			_origin = origin;
			Strength = strength;
		}

		public override void Apply(Particle particle, GameTime gameTime)
		{
			// This is (p - o) / d^2, a unit direction scaled by Strength / d. At distance 2 with
			// Strength 1, the velocity gains 0.5 per call. A particle exactly at Origin gets no
			// force.
			float distanceSquared = (float)Math.Pow(Vector3.Distance(particle.Position, _origin), 2);
			if (distanceSquared == 0)
				return;
			particle.Velocity += (particle.Position - _origin) * _strength / distanceSquared;
		}
	}
}
