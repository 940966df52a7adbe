using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using PrineTia.Framework.GameState;

namespace PrineTia.Framework.UI
{
    /// <summary>
    /// Represents a UI primative.
    /// </summary>
    public class Element
    {
        /// <summary>
        /// Default state of a controlable element.
        /// </summary>
        public enum ElementState
        {
            /// <summary>
            /// Default state of an element - not being hovered and not being clicked.
            /// </summary>
            Normal,
            /// <summary>
            /// Hovering over an element, but not clicking it.
            /// </summary>
            Focused,
            /// <summary>
            /// Down-click an element.
            /// </summary>
            Clicked
        }

        #region Events

        /// <summary>
        /// Event that gets thrown when the element gets clicked.
        /// </summary>
        public event EventHandler Clicked;

        /// <summary>
        /// Event that gets thrown when the element becomes focused.
        /// </summary>
        public event EventHandler Focused;

        /// <summary>
        /// Event that gets thrown when the element loses focus.
        /// </summary>
        public event EventHandler Unfocused;

        #endregion

        #region Properties

        /// <summary>
        /// An array of all of the content names that needs to be loaded.
        /// </summary>
        public string[] ContentNames
        {
            // The same array passed to the constructor; it is not copied.
            get { return _contentNames; }
        }

        /// <summary>
        /// The relative 2D position of the element.
        /// </summary>
        public Vector2 Position
        {
            get { return _position; }
            set { _position = value; }
        }

        /// <summary>
        /// Simplistic property to retrieve the horizontal position of the element.
        /// </summary>
        public float PositionX
        {
            get { return _position.X; }
            set { _position.X = value; }
        }

        /// <summary>
        /// Simplistic property to retrieve the vertical position of the element.
        /// </summary>
        public float PositionY
        {
            get { return _position.Y; }
            set { _position.Y = value; }
        }

        /// <summary>
        /// Z axis rotation of the element.
        /// </summary>
        public float Orientation
        {
            get { return _orientation; }
            set { _orientation = value; }
        }

        /// <summary>
        /// The scale of the element.
        /// </summary>
        public Vector2 Scale
        {
            get { return _scale; }
            set { _scale = value; }
        }

        /// <summary>
        /// Simplistic property to retrieve the horizontal scale of the element.
        /// </summary>
        public float ScaleX
        {
            get { return _scale.X; }
            set { _scale.X = value; }
        }

        /// <summary>
        /// Simplistic property to retrieve the vertical scale of the element.
        /// </summary>
        public float ScaleY
        {
            get { return _scale.Y; }
            set { _scale.Y = value; }
        }

        /// <summary>
        /// The size of the element (the default size multiplied by the scale).
        /// </summary>
        public Vector2 Size
        {
            // The scale is stored and the size is derived from it. A DefaultSize of 10 x 20 at
            // scale 2 gives 20 x 40.
            get { return _defaultSize * _scale; }
            // Stored as a scale relative to DefaultSize. A zero DefaultSize component gives an
            // infinite or NaN scale.
            set { _scale = value / _defaultSize; }
        }

        /// <summary>
        /// The horizontal size of the element.
        /// </summary>
        public float SizeX
        {
            get { return _defaultSize.X * _scale.X; }
            set { _scale.X = value / _defaultSize.X; }
        }

        /// <summary>
        /// The vertical size of the element.
        /// </summary>
        public float SizeY
        {
            get { return _defaultSize.Y * _scale.Y; }
            set { _scale.Y = value / _defaultSize.Y; }
        }

        /// <summary>
        /// The default size of the element (scale value = 1).
        /// </summary>
        public Vector2 DefaultSize
        {
            // Starts at 1 x 1, so until a derived type sets it, Size equals Scale.
            get { return _defaultSize; }
            internal set { _defaultSize = value; }
        }

        /// <summary>
        /// Twodimensional velocity of the element.
        /// </summary>
        public Vector2 Velocity
        {
            get { return _velocity; }
            set { _velocity = value; }
        }

        /// <summary>
        /// Simplistic horizontal velocity of the element.
        /// </summary>
        public float VelocityX
        {
            get { return _velocity.X; }
            set { _velocity.X = value; }
        }

        /// <summary>
        /// Simplistic vertical velocity of the element.
        /// </summary>
        public float VelocityY
        {
            get { return _velocity.Y; }
            set { _velocity.Y = value; }
        }

        /// <summary>
        /// Rotation speed of the element.
        /// </summary>
        public float RotationRate
        {
            get { return _rotationRate; }
            set { _rotationRate = value; }
        }

        /// <summary>
        /// 2D rate of resizing of the element.
        /// </summary>
        public Vector2 ResizeRate
        {
            get { return _resizeRate; }
            set { _resizeRate = value; }
        }

        /// <summary>
        /// Horizontal resize rate of the element (size units per second).
        /// </summary>
        public float ResizeRateX
        {
            get { return _resizeRate.X; }
            set { _resizeRate.X = value; }
        }

        /// <summary>
        /// Vertical resize rate of the element (size units per second).
        /// </summary>
        public float ResizeRateY
        {
            get { return _resizeRate.Y; }
            set { _resizeRate.Y = value; }
        }

        /// <summary>
        /// Renderable elements depth.
        /// </summary>
        public float Depth
        {
            get { return _depth; }
            set { _depth = value; }
        }

        /// <summary>
        /// The color of the element
        /// </summary>
        public Color Color
        {
            get { return _color; }
            set { _color = value; }
        }

        /// <summary>
        /// The current state of the element.
        /// </summary>
        public ElementState State
        {
            get { return _state; }
        }

        #endregion

        #region Fields

        private string[] _contentNames;

        private Vector2 _position = Vector2.Zero;
        private float _orientation;
        private Vector2 _scale = Vector2.One;
        private Vector2 _defaultSize = Vector2.One;
        private Vector2 _velocity = Vector2.Zero;
        private float _rotationRate;
        private Vector2 _resizeRate = Vector2.Zero;
        private float _depth;
        private Color _color = Color.White;
        private ElementState _state;

        #endregion

        #region Initialization

        /// <summary>
        /// Constructs a new element.
        /// </summary>
        public Element()
        {
        }

        /// <summary>
        /// Constructs a new element, keeping track of primatives that need to be loaded.
        /// </summary>
        /// <param name="contentNames">An array of content names that need to be loaded.</param>
        public Element(string[] contentNames)
        {
            _contentNames = contentNames;
        }

        /// <summary>
        /// Constructs a new element from an existing element.
        /// </summary>
        /// <param name="element">The existing element.</param>
        public Element(Element element)
        {
            // The content name array is shared with the source, and event handlers are not copied.
            _contentNames = element._contentNames;
            _position = element._position;
            _orientation = element._orientation;
            _scale = element._scale;
            _defaultSize = element._defaultSize;
            _velocity = element._velocity;
            _rotationRate = element._rotationRate;
            _resizeRate = element._resizeRate;
            _depth = element._depth;
            _color = element._color;
            _state = element._state;
        }

        #endregion

        #region Loading and Unloading

        /// <summary>
        /// Loads texture data from disk, if any.
        /// </summary>
        /// <param name="content">The <see cref="ContentManager"/> object used to manage textures.</param>
        public virtual void LoadContent(ContentManager content)
        {
        }

        /// <summary>
        /// Unloads texture data.
        /// </summary>
        public virtual void UnloadContent()
        {
        }

        #endregion

        #region Update and Draw

        /// <summary>
        /// Updates the element.
        /// </summary>
        /// <param name="gameTime">The game time.</param>
        public virtual void Update(GameTime gameTime)
        {
            // update position and rotation
            _position += _velocity * (float)gameTime.ElapsedGameTime.TotalSeconds;
            // Rates are per second, so movement does not depend on the frame rate.
            _orientation += _rotationRate * (float)gameTime.ElapsedGameTime.TotalSeconds;
            // Wraps to within one full turn; a negative angle keeps its sign, for example -7
            // becomes about -0.72.
            _orientation %= MathHelper.TwoPi;
            // Applied through Size, so the rate is in size units per second and is converted to a
            // scale change.
            Size += _resizeRate * (float)gameTime.ElapsedGameTime.TotalSeconds;

            // update state
            MouseState mouse = InputState.CurrentMouseState;
            // The hit box uses the size just updated, truncated to whole pixels, and excludes the
            // right and bottom edges.
            if (mouse.X >= (int)_position.X && mouse.X < (int)_position.X + (int)Size.X &&
                mouse.Y >= (int)_position.Y && mouse.Y < (int)_position.Y + (int)Size.Y)
            {
                // Focused is raised only on entering from Normal, not on every frame the mouse
                // stays over the element.
                if (_state == ElementState.Normal && Focused != null)
                    Focused(this, EventArgs.Empty);
                // Holding the button only marks the element as clicked. The Clicked event waits
                // for the release.
                if (mouse.LeftButton == ButtonState.Pressed)
                    _state = ElementState.Clicked;
                else
                {
                    // Clicked fires on release over the element after a press was seen. Releasing
                    // outside raises Unfocused instead.
                    if (_state == ElementState.Clicked && Clicked != null)
                        Clicked(this, EventArgs.Empty);
                    _state = ElementState.Focused;
                }
            }
            else
            {
                // Raised once on leaving, whether the element was focused or held.
                if (_state != ElementState.Normal && Unfocused != null)
                    Unfocused(this, EventArgs.Empty);
                _state = ElementState.Normal;
            }
        }

        /// <summary>
        /// Draws the element.
        /// </summary>
        /// <param name="gameTime">The game time.</param>
        /// <param name="spriteBatch">The <see cref="SpriteBatch"/> object used to manage 2D sprites.</param>
        public virtual void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
        }

        #endregion
    }
}
