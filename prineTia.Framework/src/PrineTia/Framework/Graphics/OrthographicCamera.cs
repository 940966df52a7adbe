/*
 * A camera with no perspective that looks along one of six world axes. SetViewMatrix pans by
 * PositionX and PositionY within the chosen view's plane and divides the result by PositionZ,
 * which serves as zoom. SetProjectionMatrix builds a view volume one unit wide, and
 * SetDirectionVectors sets the axis vectors to match. RespondToMouse turns mouse drags into
 * Velocity.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using PrineTia.Framework.Design;
using PrineTia.Framework.GameState;
using System.ComponentModel;

namespace PrineTia.Framework.Graphics
{
    /// <summary>
    /// An orthographic camera is one with no perspective. The resulting image is rendered with respect to
    /// an origin, this appears to flatten the image rather than make it appear having depth.
    /// </summary>
    [XmlSerializable,
    DisplayName("Orthographic Camera")]
    public class OrthographicCamera : Camera
    {
        /// <summary>
        /// A colleciton of points to view the image from.
        /// </summary>
        [XmlSerializable]
        public enum ViewPoints
        {
            /// <summary>
            /// Each value selects a case in both SetViewMatrix and SetDirectionVectors, so a new
            /// value needs a case in both.
            /// </summary>
            Front,
            Back,
            Right,
            Left,
            Top,
            Bottom
        };
        private ViewPoints _viewPoint;
        private float _nearClipPlane;
        private float _zoom;

        /// <summary>
        /// The point in space that the image shall be viewed from.
        /// </summary>
        [Category("Camera"),
        DisplayName("View Point"),
        Description("View point of the camera.")]
        public ViewPoints ViewPoint
        {
            get { return _viewPoint; }
            set { _viewPoint = value; }
        }

        /// <summary>
        /// The depth of the clipping plane.
        /// </summary>
        [DisplayName("Near Clipping Plane"),
        Category("Camera"),
        Description("Depth of the near clipping plane.")]
        public float NearClipPlane
        {
            get { return _nearClipPlane; }
            // Clamped to [-10000, 10000]; a negative value such as the default -100 keeps geometry
            // on both sides of the view plane.
            set { _nearClipPlane = MathHelper.Clamp(value, -10000.0f, 10000.0f); }
        }

        public OrthographicCamera()
            : base()
        {
            // PositionZ is a zoom divisor, not a depth: at 10, the one-unit-wide projection spans
            // 10 world units.
            PositionZ = 10.0f;
            _zoom = PositionZ;
            NearClipPlane = -100;
            _viewPoint = ViewPoints.Front;
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="orthographicCamera">Orthographic camera to copy.</param>
        public OrthographicCamera(OrthographicCamera orthographicCamera) : base(orthographicCamera)
        {
            _viewPoint = orthographicCamera._viewPoint;
            _nearClipPlane = orthographicCamera._nearClipPlane;
            _zoom = orthographicCamera._zoom;
        }

        /// <summary>
        /// Sets the view matrix to reflect the correct view point.
        /// </summary>
        protected override void SetViewMatrix()
        {
            switch (_viewPoint)
            {
                case ViewPoints.Front:
                    // Front pans along world X and Y directly. The other views change which world
                    // axis PositionX and PositionY move along; for example, Right feeds PositionX
                    // into world Z.
                    ViewMatrix = Matrix.CreateTranslation(-PositionX, -PositionY, 0);
                    break;
                case ViewPoints.Back:
                    ViewMatrix = Matrix.CreateTranslation(PositionX, -PositionY, 0) * Matrix.CreateRotationY(MathHelper.Pi);
                    break;
                case ViewPoints.Right:
                    ViewMatrix = Matrix.CreateTranslation(0, -PositionY, PositionX) * Matrix.CreateRotationY(-MathHelper.PiOver2);
                    break;
                case ViewPoints.Left:
                    ViewMatrix = Matrix.CreateTranslation(0,-PositionY,-PositionX) * Matrix.CreateRotationY(MathHelper.PiOver2);
                    break;
                case ViewPoints.Top:
                    ViewMatrix = Matrix.CreateTranslation(-PositionX, 0, PositionY) * Matrix.CreateRotationX(MathHelper.PiOver2);
                    break;
                case ViewPoints.Bottom:
                    ViewMatrix = Matrix.CreateTranslation(-PositionX, 0, -PositionY) * Matrix.CreateRotationX(-MathHelper.PiOver2);
                    break;
            }
            // PositionZ 10 scales by 0.1; PositionZ 0 would give an infinite scale, so the last
            // positive value is used whenever PositionZ is not positive.
            if (PositionZ > 0)
                _zoom = PositionZ;
            ViewMatrix *= Matrix.CreateScale(1 / _zoom);
        }

        /// <summary>
        /// Sets the projection matrix to use an orthographic projection.
        /// </summary>
        protected override void SetProjectionMatrix(Viewport viewport)
        {
            // Width divided by width is always 1, so the volume is 1 unit wide and height/width
            // tall. An 800 x 600 viewport gives 1 by 0.75, which after the 1/PositionZ scale shows
            // 10 by 7.5 world units at the default zoom.
            ProjectionMatrix = Matrix.CreateOrthographic(
                (float)viewport.Width / (float)viewport.Width,
                (float)viewport.Height / (float)viewport.Width,
                NearClipPlane, FarClipPlane);
        }

        protected override void SetDirectionVectors()
        {
            switch (_viewPoint)
            {
                case ViewPoints.Front:
                    // Front keeps the world axes; Top and Bottom look along Y, so Up becomes a Z
                    // axis.
                    Right = Vector3.UnitX;
                    Up = Vector3.UnitY;
                    Forward = Vector3.UnitZ;
                    break;
                case ViewPoints.Back:
                    Right = -Vector3.UnitX;
                    Up = Vector3.UnitY;
                    Forward = -Vector3.UnitZ;
                    break;
                case ViewPoints.Right:
                    Right = -Vector3.UnitZ;
                    Up = Vector3.UnitY;
                    Forward = -Vector3.UnitX;
                    break;
                case ViewPoints.Left:
                    Right = Vector3.UnitZ;
                    Up = Vector3.UnitY;
                    Forward = Vector3.UnitX;
                    break;
                case ViewPoints.Top:
                    Right = Vector3.UnitX;
                    Up = -Vector3.UnitZ;
                    Forward = -Vector3.UnitY;
                    break;
                case ViewPoints.Bottom:
                    Right = Vector3.UnitX;
                    Up = Vector3.UnitZ;
                    Forward = Vector3.UnitY;
                    break;
            }
        }

        public void RespondToMouse(float factor)
        {
            Vector3 velocity = Vector3.Zero;
            MouseState curMouse = InputState.CurrentMouseState;
            MouseState lastMouse = InputState.LastMouseState;
            // Left drag fills X and Y, with X negated; screen Y grows downward. With factor 0.01,
            // a 20-pixel drag to the right gives velocity.X = -0.2.
            if (curMouse.LeftButton == ButtonState.Pressed)
            {
                velocity.X += ((curMouse.X - lastMouse.X) * -factor);
                velocity.Y += ((curMouse.Y - lastMouse.Y) * factor);
            }
            // Right drag puts vertical mouse motion into Z; in this camera PositionZ is the zoom
            // divisor.
            if (curMouse.RightButton == ButtonState.Pressed)
            {
                velocity.Z += ((curMouse.Y - lastMouse.Y) * -factor);
            }
            // Velocity is replaced, not added to, so with no button held it becomes zero and any
            // earlier drag stops.
            Velocity = velocity;
        }
    }
}
