using Microsoft.Xna.Framework;
using PrineTia.Framework.Design;
using System.ComponentModel;

namespace PrineTia.Framework.Graphics.ParticleSystems
{
	/// <summary>
	/// Represents a force that can be applied to particles.
	/// <remarks>
	/// <para>Forces are used to modify how a particle flows through the system.
	/// They currently only indirectly modify the position through changes in velocity.</para>
	/// </remarks>
	/// </summary>
	[XmlSerializable]
	public abstract class Force
	{
		/// <summary>
		/// Applies the force to the specified particle.
		/// </summary>
		/// <param name="particle">Particle to apply the force to.</param>
		/// <param name="gameTime">Time elapsed since last application.</param>
		public abstract void Apply(Particle particle, GameTime gameTime);

		/// <summary>
		/// Gets the name of the force.
		/// </summary>
		/// <returns>Display name if available, otherwise the type name.</returns>
		public override string ToString()
		{
			return DesignHelper.GetDisplayName(GetType());
		}
	}

	/// <summary>
	/// Represents a force that is constantly applied to particles in
	/// a specific direction.
	/// </summary>
	[XmlSerializable]
	[DisplayName("Constant Force")]
	public class ConstantForce : Force
	{
		/// <summary>
		/// The default is one unit per second squared downward along Y.
		/// </summary>
		Vector3 _acceleration = -Vector3.UnitY;

		/// <summary>
		/// Gets and sets the acceleration vector applied to the particle.
		/// </summary>
		[DisplayName("Acceleration")]
		[Description("Acceleration vector applied to each particle.")]
		public Vector3 Acceleration
		{
			get
			{
				return _acceleration;
			}
			set
			{
				_acceleration = value;
			}
		}

		/// <summary>
		/// Constructs a new force.
		/// </summary>
		public ConstantForce()
		{
			// Nothing to do here
		}

		/// <summary>
		/// Constructs a new force with the specified values.
		/// </summary>
		/// <param name="acceleration">Acceleration vector applied to the particle.</param>
		public ConstantForce(Vector3 acceleration)
		{
			_acceleration = acceleration;
		}

		/// <summary>
		/// Applies the constant force to the specified particle.
		/// </summary>
		/// <param name="particle">Particle to apply the force to.</param>
		/// <param name="gameTime">Time elapsed since last application.</param>
		public override void Apply(Particle particle, GameTime gameTime)
		{
			// Velocity changes by acceleration times seconds elapsed. For example, a force of
			// (0,-1,0) over 0.5 s adds (0,-0.5,0), so the result does not depend on frame rate.
			particle.Velocity += _acceleration * (float)gameTime.ElapsedGameTime.TotalSeconds;
		}
	}
}
