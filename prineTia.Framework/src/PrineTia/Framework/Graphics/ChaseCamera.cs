/*
 * Moves a third-person camera toward a goal point fixed relative to a target, using a damped
 * spring. Each Update computes the goal from the target's position and transformation. It turns
 * the gap to the goal and the current velocity into an acceleration, adds that to Velocity, and
 * only then calls the base Update. Reset skips the spring and puts the camera on the goal at rest.
 */
using System.ComponentModel;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics
{
    /// <summary>
    /// Chases a target emitter from behind.
    /// </summary>
    [DisplayName("Chase Camera"),
    XmlSerializable]
    public class ChaseCamera : ThirdPersonCamera
    {
        #region Fields

        /// <summary>
        /// Offset in the target's local frame; it passes through the linear part of the target's
        /// transformation (no translation) before it is added to the target's position.
        /// </summary>
        private Vector3 _desiredOffset = Vector3.UnitZ;

        /// <summary>
        /// With unit mass the defaults meet damping = 2 * sqrt(stiffness), since 12 = 2 * 6, which
        /// is the critically damped case: the camera settles on its goal without overshooting.
        /// </summary>
        private float _stiffness = 36.0f;
        private float _damping = 12.0f;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the desired offset.
        /// </summary>
        [Category("Chase Camera"),
        DisplayName("Desired Offset"),
        Description("Offset from the target to position the camera.")]
        public Vector3 DesiredOffset
        {
            get { return _desiredOffset; }
            set { _desiredOffset = value; }
        }

        /// <summary>
        /// Gets or sets the stiffness (spring coefficient).
        /// </summary>
        [Category("Chase Camera"),
        DisplayName("Stiffness"),
        Description("Stiffness of the spring binding the camera to its target.  [0.0f, float.PositiveInfinity]")]
        public float Stiffness
        {
            get { return _stiffness; }
            set
            {
                // Negative input becomes 0, and a stiffness of 0 removes the pull toward the goal,
                // leaving only damping.
                _stiffness = MathHelper.Clamp(value, 0.0f, float.PositiveInfinity);
            }
        }

        /// <summary>
        /// Gets or sets the damping coefficient.
        /// </summary>
        [Category("Chase Camera"),
        DisplayName("Damping"),
        Description("Damping of the spring binding the camera to its target.  [0.0f, float.PositiveInfinity]")]
        public float Damping
        {
            get { return _damping; }
            set
            {
                _damping = MathHelper.Clamp(value, 0, float.PositiveInfinity);
            }
        }

        #endregion

        /// <summary>
        /// Initializes a new instance of the ChaseCamera class.
        /// </summary>
        public ChaseCamera() : base()
        { }

        /// <summary>
        /// Creates a copy of the specified chase camera.
        /// </summary>
        /// <param name="chaseCamera">Chase camera to copy.</param>
        public ChaseCamera(ChaseCamera chaseCamera) : base(chaseCamera)
        {
            _desiredOffset = chaseCamera._desiredOffset;

            _stiffness = chaseCamera._stiffness;
            _damping = chaseCamera._damping;
        }

        /// <summary>
        /// Updates the position of the camera.
        /// </summary>
        /// <param name="gameTime">A snapshot of the Game timing values.</param>
        /// <param name="device">Graphics device responsible for drawing.</param>
        public override void Update(GameTime gameTime, GraphicsDevice device)
        {
            // Calculate the desired position
            Vector3 desiredPosition = CalculateDesiredPosition();

            // Calculate displacement
            Vector3 displacement = Position - desiredPosition;

            // Calculate spring force
            Vector3 springForce = -_stiffness * displacement - _damping * Velocity;

            // Apply acceleration
            Velocity += springForce * (float)gameTime.ElapsedGameTime.TotalSeconds;

            // Velocity already holds this frame's spring acceleration when the base Update runs.
            // For example, a camera at rest 2 units right of its goal, with stiffness 36 and a
            // 1/60 s frame, gets a force of (-72, 0, 0) and a Velocity of (-1.2, 0, 0).
            base.Update(gameTime, device);
        }

        /// <summary>
        /// Resets the camera.
        /// </summary>
        public void Reset()
        {
            // With zero velocity and zero displacement, the next Update applies no spring force
            // until the target moves.
            Velocity = Vector3.Zero;
            Position = CalculateDesiredPosition();
        }

        private Vector3 CalculateDesiredPosition()
        {
            // Without a target the offset is used as an absolute world position, measured from the
            // origin.
            if (Target == null)
            {
                return _desiredOffset;
            }

            // For example, an identity transformation with the target at (5, 0, 0) and the default
            // offset (0, 0, 1) gives a goal of (5, 0, 1).
            Vector3 worldOffset =
                Vector3.TransformNormal(_desiredOffset, Target.Transformation);

            return Target.AbsolutePosition + worldOffset;
        }
    }
}
