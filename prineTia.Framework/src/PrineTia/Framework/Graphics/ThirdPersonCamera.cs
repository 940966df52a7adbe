/*
 * A camera that looks at a target point and orbits it. Revolve, Pan and Zoom set rates or
 * velocities, and RespondToMouse turns mouse movement into those calls each frame. Update turns
 * the revolve rate into a velocity for one frame that carries the camera to a new point at the
 * same distance from the target. The base class then updates the camera, and the earlier velocity
 * is restored. The view matrix comes from a look-at toward the target, the direction vectors are
 * rebuilt from position and target, and how far the camera can tilt up or down is limited by
 * MaximumRevolveAngle.
 */
using System;
using System.ComponentModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using PrineTia.Framework.Design;
namespace PrineTia.Framework.Graphics
{
    /// <summary>
    /// Third person camera that revolves around a point.
    /// </summary>
    [XmlSerializable]
    [DisplayName("Third Person Camera")]
    public class ThirdPersonCamera : Camera
    {
        #region Attributes
        /// <summary>
        /// The revolve rate in radians per second: X turns around the target horizontally, Y tilts
        /// up or down. It stays in effect until Revolve is called again.
        /// </summary>
        Vector2 _revolveRate = Vector2.Zero;

        /// <summary>
        /// The default is 90 degrees of tilt up or down; the setter keeps the value within [0,
        /// π/2].
        /// </summary>
        float _maximumRevolveAngle = MathHelper.PiOver2;
        #endregion

        #region Properties
        [Category("Third Person Camera"), Description("Maximum angle the camera can revolve up or down to.  [0.0f, MathHelper.PiOver2]"), DisplayName("Maximum Revolve Angle")]
        public float MaximumRevolveAngle
        {
            get { return _maximumRevolveAngle; }
            set { _maximumRevolveAngle = MathHelper.Clamp(value, 0.0f, MathHelper.PiOver2); }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Default Constructor - Enables Auto Targeting
        /// </summary>
        public ThirdPersonCamera()
        {
            IsAutoTargetingEnabled = true;
        }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        /// <param name="thirdPersonCamera">ThirdPersonCamera To Copy From</param>
        public ThirdPersonCamera(ThirdPersonCamera thirdPersonCamera)
            : base(thirdPersonCamera)
        {
            _revolveRate = thirdPersonCamera._revolveRate;
            _maximumRevolveAngle = thirdPersonCamera._maximumRevolveAngle;
        }

        /// <summary>
        /// Generate the ViewMatrix for rendering from the view of the camera
        /// </summary>
        protected override void SetViewMatrix()
        {
            ViewMatrix = Matrix.CreateLookAt(AbsolutePosition, TargetPosition, Vector3.Up);
        }

        /// <summary>
        /// Generate the projection matrix for this camera
        /// </summary>
        protected override void SetProjectionMatrix(Viewport viewport)
        {
            // The float cast avoids integer division: an 800×600 viewport gives 1.333 rather than
            // 1.
            ProjectionMatrix = Matrix.CreatePerspectiveFieldOfView(FieldOfView, viewport.Width / (float)viewport.Height, NearClipPlane, FarClipPlane);
        }

        /// <summary>
        /// Determine direction vectors from position and target position
        /// </summary>
        protected override void SetDirectionVectors()
        {
            // For example, Forward (0,0,-1) gives Right = Forward × Y = (1,0,0) and Up = Right ×
            // Forward = (0,1,0). Right is then computed again from Forward and Up, so all three
            // are at right angles to each other.
            Forward = TargetPosition - Position;
            Right = Vector3.Cross(Forward, Vector3.UnitY);
            Up = Vector3.Cross(Right, Forward);
            Right = Vector3.Cross(Forward, Up);

            // Normalized last, because the cross products scale with the length of the
            // unnormalized Forward.
            Forward = Vector3.Normalize(Forward);
            Right = Vector3.Normalize(Right);
            Up = Vector3.Normalize(Up);
        }

        /// <summary>
        /// Update the velocity and direction properties of the camera and defer to the base class.
        /// </summary>
        /// <remarks>
        /// We recalculate velocity here as based on the revolve rate of the camera.
        /// </remarks>
        /// <param name="gameTime"></param>
        /// <param name="device"></param>
        public override void Update(GameTime gameTime, GraphicsDevice device)
        {
            if (_revolveRate != Vector2.Zero)
            {
                // A zero-length frame is passed straight to the base, avoiding a division by zero
                // when the velocity is computed below.
                if (gameTime.ElapsedGameTime.TotalSeconds > 0)
                {
                    // The angles for this frame are rate × seconds, with Y negated: rate (1, 0.5)
                    // over 0.02 s gives (0.02, -0.01) radians.
                    Vector2 revolveAngle = new Vector2(_revolveRate.X * (float)gameTime.ElapsedGameTime.TotalSeconds, -_revolveRate.Y * (float)gameTime.ElapsedGameTime.TotalSeconds);
                    // The distance is held fixed, so the camera stays on a sphere around the
                    // target.
                    float revolveRadius = Vector3.Distance(Position, TargetPosition);
                    // The current elevation is asin(height above target / distance); for example,
                    // 5 above at distance 10 gives asin(0.5) ≈ 0.524 rad (30°).
                    float currentRevolveAngle = (float)Math.Asin((Position.Y - TargetPosition.Y) / revolveRadius);

                    // If this step would take the elevation past the limit, only the vertical part
                    // is dropped this frame. With the limit at π/2, an elevation of 1.5 and a step
                    // of -0.1 give 1.6, so the vertical part is skipped while the horizontal turn
                    // still happens.
                    if (Math.Abs(currentRevolveAngle - revolveAngle.Y) > _maximumRevolveAngle)
                    {
                        revolveAngle.Y = 0;
                    }

                    // The horizontal step shrinks with elevation: it is halved at 60° and nearly
                    // zero close to straight up or down.
                    revolveAngle.X *= (float)Math.Cos(currentRevolveAngle);

                    // Forward is turned about the camera's own Up, then about its Right; rotation
                    // keeps its length.
                    Forward = Vector3.Transform(Forward, Matrix.CreateFromAxisAngle(Up, -revolveAngle.X));
                    Forward = Vector3.Transform(Forward, Matrix.CreateFromAxisAngle(Right, revolveAngle.Y));

                    // The new point lies on the rotated Forward, at the same distance from the
                    // target as before.
                    Vector3 newPosition = TargetPosition - Forward * revolveRadius;

                    // The pan/zoom velocity is saved, so the orbit velocity added below lasts only
                    // for this frame.
                    Vector3 realVelocity = Velocity;
                    // The velocity added is sized so that velocity × elapsed seconds equals the
                    // orbit step: a 0.2-unit move over 0.02 s adds 10 units per second.
                    Velocity += (newPosition - Position) / (float)gameTime.ElapsedGameTime.TotalSeconds;

                    base.Update(gameTime, device);

                    // The saved velocity is restored, so the orbit velocity does not carry over
                    // into the next frame.
                    Velocity = realVelocity;
                }
                else
                {
                    base.Update(gameTime, device);
                }
            }
            else
            {
                base.Update(gameTime, device);
            }
        }

        /// <summary>
        /// Revolve the camera around the target
        /// </summary>
        /// <param name="revolveRate">Revolve rate around the target</param>
        public void Revolve(Vector2 revolveRate)
        {
            _revolveRate = revolveRate;
        }

        /// <summary>
        /// Pans the camera in a vector direction
        /// </summary>
        /// <param name="panRate">Pan rate along the camera's right and up vectors</param>
        public void Pan(Vector2 panRate)
        {
            // Panning moves the target as well, so it cannot work without one.
            if (Target == null)
                throw new Exception("The camera cannot be panned without its target set.");

            // The camera and the target get the same velocity, so the view slides sideways without
            // turning. The velocity is assigned, not added, which replaces any velocity set
            // earlier.
            VelocityX = Right.X * panRate.X;
            VelocityY = Right.Y * panRate.X;
            VelocityZ = Right.Z * panRate.X;

            VelocityX += Up.X * panRate.Y;
            VelocityY += Up.Y * panRate.Y;
            VelocityZ += Up.Z * panRate.Y;

            Target.VelocityX = Right.X * panRate.X;
            Target.VelocityY = Right.Y * panRate.X;
            Target.VelocityZ = Right.Z * panRate.X;

            Target.VelocityX += Up.X * panRate.Y;
            Target.VelocityY += Up.Y * panRate.Y;
            Target.VelocityZ += Up.Z * panRate.Y;
        }

        /// <summary>
        /// Zooms the camera in a vector direction
        /// </summary>
        /// <param name="velocity"></param>
        public void Zoom(float velocity)
        {
            // Forward is unit length, so the speed equals the velocity argument; a positive value
            // moves toward the target. This also overwrites any velocity set earlier.
            VelocityX = Forward.X * velocity;
            VelocityY = Forward.Y * velocity;
            VelocityZ = Forward.Z * velocity;
        }

        /// <summary>
        /// Uses the mouse to revolve, zoom, and pan.
        /// </summary>
        public virtual void RespondToMouse(float revolveFactor, float zoomFactor, float panFactor)
        {
            Vector2 panRate = Vector2.Zero;
            Vector2 revolveRate = Vector2.Zero;
            float zoomRate = 0.0f;

            // Pan and zoom are scaled by the distance to the target: at 20 units away, the same
            // mouse movement moves the camera twice as far as at 10.
            float distance = Vector3.Distance(AbsolutePosition, TargetPosition);
            MouseState state = PrineTia.Framework.GameState.InputState.CurrentMouseState;
            MouseState lastState = PrineTia.Framework.GameState.InputState.LastMouseState;
            // Only one action is chosen per frame, in this order: middle button or both buttons
            // pan, left button alone revolves, right button alone zooms.
            if (state.MiddleButton == ButtonState.Pressed || ( state.LeftButton == ButtonState.Pressed && state.RightButton==ButtonState.Pressed))
            {
                // For example, a move of 5 pixels to the right with panFactor 0.01 at distance 10
                // gives panRate.X = -0.5.
                panRate.X += (state.X - lastState.X) * -panFactor * distance;
                panRate.Y += (state.Y - lastState.Y) * panFactor * distance;
            }
            else if (state.LeftButton == ButtonState.Pressed)
            {
                revolveRate.X += (state.X - lastState.X) * revolveFactor;
                revolveRate.Y += (state.Y - lastState.Y) * revolveFactor;
            }
            else if (state.RightButton == ButtonState.Pressed)
            {
                // Only vertical mouse movement zooms.
                zoomRate += (state.Y - lastState.Y) * zoomFactor * distance;
            }

            // Pan is skipped without a target because it would throw. Revolve is called every
            // time, and Zoom whenever the camera is not being panned, with zero rates when no
            // button is held, so the camera stops when the buttons are released.
            if (Target != null)
                Pan(panRate);
            Revolve(revolveRate);
            if (Target == null || panRate == Vector2.Zero)
                Zoom(zoomRate);	
        }
        #endregion
    }
}
