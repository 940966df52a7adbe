/*
 * Emits rain particles at random points on a horizontal disc of radius SkyRadius centred on the
 * system's absolute position. The copy constructor carries the radius over, and each EmitParticles
 * call adds exactly count particles through AddParticle.
 */
using System;
using System.ComponentModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using PrineTia.Framework.Design;
using PrineTia.Framework.Graphics.Materials;

namespace PrineTia.Framework.Graphics.ParticleSystems
{
	[DisplayName("Rain Particle System")]
	[XmlSerializable]
	public class RainParticleSystem : ParticleSystem
	{
		#region Properties

		[DisplayName("Sky Radius")]
		[Category("Rain Particle System")]
		[Description("Radius of the sky from which particles are emitted.")]
		public float SkyRadius
		{
			get { return _skyRadius; }
			set { _skyRadius = value; }
		}
		private float _skyRadius = 10.0f;
		
		#endregion

		public RainParticleSystem()
		{
		}

		public RainParticleSystem(string alphaMapName) : base(alphaMapName)
		{
		}

		public RainParticleSystem(RainParticleSystem particleSystem) : base(particleSystem)
		{
			this._skyRadius = particleSystem._skyRadius;
		}

		protected override void EmitParticles(int count)
		{
			for (int i = 0; i < count; i++)
			{
				// Find a random spot.
				float theta = (float)Rand.NextDouble() * MathHelper.TwoPi;
				// The radius is drawn uniformly from [0, SkyRadius), not by area, so points crowd
				// toward the centre: with the default 10, half of them land within 5 units.
				float rad = (float)Rand.NextDouble() * _skyRadius;

				// Create a particle.
				Particle p = new Particle();
				// The Y offset is zero, so every drop starts at the emitter's own height.
				p.Position = AbsolutePosition + new Vector3(rad * (float)Math.Cos(theta), 0, rad * (float)Math.Sin(theta));
				// Gives each new particle an extra age in [0, 0.02).
				p.Age += (float)Rand.NextDouble() / 50;

				// Add it.
				AddParticle(p);
			}
		}
	}
}
