using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

using BoxCollider;
using System.ComponentModel;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics
{
    /// <summary>
    /// Represents an object within a scene.
    /// </summary>
    [XmlSerializable()]
    public class ObjectX
    {
        // Object identification
        private string _name;
        /// <summary>
        /// Name of the content file this object loads; the editor reloads the object when it
        /// changes.
        /// </summary>
        private string _contentName;

        // Object movement
        private Vector3 _position = Vector3.Zero;
        private Vector3 _orientation = Vector3.Zero;
        private Vector3 _scale = Vector3.One;
        private Vector3 _defaultSize = Vector3.One;
        private Vector3 _velocity = Vector3.Zero;
        private Vector3 _rotationRate = Vector3.Zero;
        private Vector3 _resizeRate = Vector3.Zero;

        // Object properties
        private bool _isEnabled = true;
        private bool _isVisible = true;
        private bool _isAutoTargetingEnabled = false;
        private bool _isDepthSorted = false;
        private bool _isShadowCasting = false;

        private bool _isCullable = true;

        // Object targeting
        private ObjectX _target;
        private string _targetName;

        // Object scene
        private Scene _parentScene;

        // Object transformation
        private Matrix _transformation = Matrix.Identity;

        // Object parent and child relationships
        private ObjectX _parentObject;
        private string _parentObjectName;
        private List<string> _childObjectNames = new List<string>();

        // Object physics matrices
        private static Box _boundingBoxVisual;
        /// <summary>
        /// The default box is a unit cube centred on the origin, which matches the default size of
        /// one. It lies between -0.5 and 0.5 on each axis.
        /// </summary>
        private BoundingBox _boundingBox = new BoundingBox(-Vector3.One / 2f, Vector3.One / 2f);
        private BoundingBox _defaultBoundingBox = new BoundingBox(-Vector3.One / 2f, Vector3.One / 2f);
        /// <summary>
        /// Reused on every collision test. Its extents are rewritten for each collision model
        /// before the box is moved.
        /// </summary>
        private BoxCollider.CollisionBox _collisionBox = new BoxCollider.CollisionBox(-Vector3.One / 2f, Vector3.One / 2f);
        private bool _isBoundingBoxVisible = false;
        private bool _isCollisionEnabled = false;

        // Overriding matrix values
        private bool _isTransformationOverriden = false;

        #region Accessors

        /// <summary>
        /// The object's identifier, used to retrieve it from the scene.
        /// </summary>
        [Browsable(false)]
        public string Name
        {
            get { return _name; }

            set { _name = value; }
        }

        /// <summary>
        /// The object's content name, used to retrieve content managers when drawing the object.
        /// </summary>
        [DisplayName("Content File")]
        [Category("Object")]
        [ReloadOnSet()]
        [Description("Name of the content file loaded by this object.")]
        public string ContentName
        {
            get { return _contentName; }

            set { _contentName = value; }
        }

        /// <summary>
        /// The object's position in space.
        /// </summary>
        [Category("Object")]
        [DisplayName("Position")]
        [Description("Position of the object.")]
        public Vector3 Position
        {
            get { return _position; }

            set { _position = value; }
        }

        /// <summary>
        /// The object's position in space along the X axis.
        /// </summary>
        [XmlIgnore()]
        [Browsable(false)]
        public float PositionX
        {
            get { return _position.X; }

            set { _position.X = value; }
        }

        /// <summary>
        /// The object's position in space along the Y axis.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore()]
        public float PositionY
        {
            get { return _position.Y; }

            set { _position.Y = value; }
        }

        /// <summary>
        /// The object's position in space along the Z axis.
        /// </summary>
        [XmlIgnore()]
        [Browsable(false)]
        public float PositionZ
        {
            get { return _position.Z; }

            set { _position.Z = value; }
        }

        /// <summary>
        /// The object's orientation in space.
        /// </summary>
        [DisplayName("Orientation")]
        [Description("Orientation of the object (in radians).")]
        [Category("Object")]
        public Vector3 Orientation
        {
            get { return _orientation; }

            set { _orientation = value; }
        }

        /// <summary>
        /// The object's orientation in space along the X axis.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore()]
        public float OrientationX
        {
            get { return _orientation.X; }

            set { _orientation.X = value; }
        }

        /// <summary>
        /// The object's orientation in space along the Y axis.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore()]
        public float OrientationY
        {
            get { return _orientation.Y; }

            set { _orientation.Y = value; }
        }

        /// <summary>
        /// The object's orientation in space along the Z axis.
        /// </summary>
        [XmlIgnore()]
        [Browsable(false)]
        public float OrientationZ
        {
            get { return _orientation.Z; }

            set { _orientation.Z = value; }
        }

        /// <summary>
        /// The object's scale.
        /// </summary>
        [DisplayName("Scale")]
        [Category("Object")]
        [Description("Scale of the object.")]
        public Vector3 Scale
        {
            get { return _scale; }

            set { _scale = value; }
        }

        /// <summary>
        /// The object's scale along the X axis.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore()]
        public float ScaleX
        {
            get { return _scale.X; }

            set { _scale.X = value; }
        }

        /// <summary>
        /// The object's scale along the Y axis.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore()]
        public float ScaleY
        {
            get { return _scale.Y; }

            set { _scale.Y = value; }
        }

        /// <summary>
        /// The object's scale along the Z axis.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore()]
        public float ScaleZ
        {
            get { return _scale.Z; }

            set { _scale.Z = value; }
        }

        /// <summary>
        /// The object's size once scaling is applied.
        /// </summary>
        [DisplayName("Size")]
        [Category("Object")]
        [XmlIgnore()]
        [Description("Size of the object.")]
        public Vector3 Size
        {
            // Size is derived from scale and is not stored. For example, a default size of 2 and a
            // scale of 1.5 give a size of 3.
            get { return _defaultSize * _scale; }

            // Setting a size stores the matching scale. For example, a size of 4 with a default
            // size of 2 gives a scale of 2. A zero component in the default size gives an infinite
            // or NaN scale on that axis.
            set { _scale = value / _defaultSize; }
        }

        /// <summary>
        /// The object's size once scaling is applied along the X axis.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore()]
        public float SizeX
        {
            get { return _defaultSize.X * _scale.X; }

            set { _scale.X = value / _defaultSize.X; }
        }

        /// <summary>
        /// The object's size once scaling is applied along the Y axis.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore()]
        public float SizeY
        {
            get { return _defaultSize.Y * _scale.Y; }

            set { _scale.Y = value / _defaultSize.Y; }
        }

        /// <summary>
        /// The object's size once scaling is applied along the Z axis.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore()]
        public float SizeZ
        {
            get { return _defaultSize.Z * _scale.Z; }

            set { _scale.Z = value / _defaultSize.Z; }
        }

        /// <summary>
        /// The object's size at no scale.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore()]
        public Vector3 DefaultSize
        {
            get { return _defaultSize; }

            protected set { _defaultSize = value; }
        }

        /// <summary>
        /// The object's velocity.
        /// </summary>
        [Category("Object")]
        [DisplayName("Velocity")]
        [Description("Velocity of the object.")]
        public Vector3 Velocity
        {
            get { return _velocity; }

            set { _velocity = value; }
        }

        /// <summary>
        /// The object's velocity along the X axis.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore()]
        public float VelocityX
        {
            get { return _velocity.X; }

            set { _velocity.X = value; }
        }

        /// <summary>
        /// The object's velocity along the Y axis.
        /// </summary>
        [XmlIgnore()]
        [Browsable(false)]
        public float VelocityY
        {
            get { return _velocity.Y; }

            set { _velocity.Y = value; }
        }

        /// <summary>
        /// The object's velocity along the Z axis.
        /// </summary>
        [XmlIgnore()]
        [Browsable(false)]
        public float VelocityZ
        {
            get { return _velocity.Z; }

            set { _velocity.Z = value; }
        }

        /// <summary>
        /// The object's rotation rate, in radians / sec.
        /// </summary>
        [Category("Object")]
        [Description("Rotation rate of the object.")]
        [DisplayName("Rotation Rate")]
        public Vector3 RotationRate
        {
            get { return _rotationRate; }

            set { _rotationRate = value; }
        }

        /// <summary>
        /// The object's rotation rate along the X axis.
        /// </summary>
        [XmlIgnore()]
        [Browsable(false)]
        public float RotationRateX
        {
            get { return _rotationRate.X; }

            set { _rotationRate.X = value; }
        }

        /// <summary>
        /// The object's rotation rate along the Y axis.
        /// </summary>
        [XmlIgnore()]
        [Browsable(false)]
        public float RotationRateY
        {
            get { return _rotationRate.Y; }

            set { _rotationRate.Y = value; }
        }

        /// <summary>
        /// The object's rotation rate along the Z axis.
        /// </summary>
        [XmlIgnore()]
        [Browsable(false)]
        public float RotationRateZ
        {
            get { return _rotationRate.Z; }

            set { _rotationRate.Z = value; }
        }

        /// <summary>
        /// The object's resize rate.
        /// </summary>
        [Category("Object")]
        [Description("Resize rate of the object.")]
        [DisplayName("Resize Rate")]
        public Vector3 ResizeRate
        {
            get { return _resizeRate; }

            set { _resizeRate = value; }
        }

        /// <summary>
        /// The object's resize rate along the X axis.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore()]
        public float ResizeRateX
        {
            get { return _resizeRate.X; }

            set { _resizeRate.X = value; }
        }

        /// <summary>
        /// The object's resize rate along the Y axis.
        /// </summary>
        [XmlIgnore()]
        [Browsable(false)]
        public float ResizeRateY
        {
            get { return _resizeRate.Y; }

            set { _resizeRate.Y = value; }
        }

        /// <summary>
        /// The object's resize rate along the Z axis.
        /// </summary>
        [XmlIgnore()]
        [Browsable(false)]
        public float ResizeRateZ
        {
            get { return _resizeRate.Z; }

            set { _resizeRate.Z = value; }
        }

        /// <summary>
        /// Determines if the object is updated.
        /// </summary>
        [DisplayName("Enabled")]
        [Category("Object")]
        [Description("If true, the object is updated every frame.")]
        public bool IsEnabled
        {
            get { return _isEnabled; }

            set { _isEnabled = value; }
        }

        /// <summary>
        /// Determines if the object is drawn.
        /// </summary>
        [Category("Object")]
        [Description("If true, the object is drawn every frame.")]
        [DisplayName("Visible")]
        public bool IsVisible
        {
            get { return _isVisible; }

            set { _isVisible = value; }
        }

        /// <summary>
        /// Determines if the object always faces towards its target object.
        /// </summary>
        [Description("If true, the object will always face its target.")]
        [DisplayName("Auto-Target")]
        [Category("Object")]
        public bool IsAutoTargetingEnabled
        {
            get { return _isAutoTargetingEnabled; }

            set { _isAutoTargetingEnabled = value; }
        }

        /// <summary>
        /// Determines if the object is depth sorted when it is drawn.
        /// </summary>
        [Category("Object")]
        [Description("If true, the object will be depth sorted when it's drawn.")]
        [DisplayName("Depth-Sorted")]
        public bool IsDepthSorted
        {
            get { return _isDepthSorted; }

            set { _isDepthSorted = value; }
        }

        /// <summary>
        /// Determines if the object casts shadows.
        /// </summary>
        [Description("If true, the object will cast shadows.")]
        [Category("Object")]
        [DisplayName("Shadow Casting")]
        public bool IsShadowCasting
        {
            get { return _isShadowCasting; }

            set { _isShadowCasting = value; }
        }

        /// <summary>
        /// Determines if the object can be culled.
        /// </summary>
        [DisplayName("Cullable")]
        [Description("If true, the object can be culled if its origin is not viewable by the camera")]
        [Category("Object")]
        public bool IsCullable
        {
            get { return _isCullable; }

            set
            {
                // The scene is told only when the value actually changes and the object is already
                // in a scene. Otherwise only the flag is stored.
                if (_isCullable != value && ParentScene != null)
                {
                    if (value)
                        ParentScene.MakeObjectCullable(this);
                    else
                        ParentScene.MakeObjectNonCullable(this);
                }
                _isCullable = value;
            }
        }

        /// <summary>
        /// The target object that this object will face towards.
        /// </summary>
        [XmlIgnore()]
        [Browsable(false)]
        public ObjectX Target
        {
            get { return _target; }

            set
            {
                // The reference and the name are set together so that they agree.
                _target = value;
                _targetName = (value == null) ? null : value.Name;
            }
        }

        /// <summary>
        /// The name of the target object that this object will face towards.
        /// </summary>
        [DisplayName("Target")]
        [Category("Object")]
        [TypeConverter(typeof(PrineTia.Framework.Design.ObjectXConverter<ObjectX>))]
        [Description("Name of the target object this object will face towards.")]
        public string TargetName
        {
            get { return _targetName; }

            set
            {
                // Clears the cached reference so that Update looks up the new name in the scene on
                // the next frame.
                _targetName = value;
                _target = null;
            }
        }

        /// <summary>
        /// The absolute position of the target object this object will face towards.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore()]
        public Vector3 TargetPosition
        {
            get
            {
                // With no resolved target, this returns the origin rather than failing.
                if (_target == null)
                    return Vector3.Zero;

                return _target.AbsolutePosition;
            }
        }

        /// <summary>
        /// The parent scene this object belongs to.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore()]
        public Scene ParentScene
        {
            get { return _parentScene; }

            internal set { _parentScene = value; }
        }

        /// <summary>
        /// The full chain of parent names pertaining to this object.
        /// </summary>
        [Browsable(false)]
        public string ParentObjectName
        {
            get { return _parentObjectName; }

            set
            {
                // Clears the cached parent so that Update resolves the new name from the scene.
                _parentObjectName = value;
                _parentObject = null;
            }
        }

        /// <summary>
        /// The full chain of child object names pertaining to this object.
        /// </summary>
        [Browsable(false)]
        public List<string> ChildObjectNames
        {
            get { return _childObjectNames; }

            set { _childObjectNames = value; }
        }

        /// <summary>
        /// The object transformation matrix.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore()]
        public Matrix Transformation
        {
            get { return _transformation; }

            set { _transformation = value; }
        }

        /// <summary>
        /// The object position including its parent object's translations.
        /// </summary>
        [XmlIgnore()]
        [Browsable(false)]
        public Vector3 AbsolutePosition
        {
            // The translation of the final matrix, so it includes every parent transformation.
            get { return _transformation.Translation; }
        }

        /// <summary>
        /// The object's absolute bounding box after its transformation matrix has been applied.
        /// </summary>
        [XmlIgnore()]
        [Browsable(false)]
        public BoundingBox BoundingBox
        {
            get { return _boundingBox; }
        }

        /// <summary>
        /// The object's bounding box before any object transoformations have been applied.
        /// </summary>
        [Description("Bounding box of the object before any transformations.")]
        [DisplayName("Default Bounding Box")]
        [Category("Object")]
        public BoundingBox DefaultBoundingBox
        {
            get { return _defaultBoundingBox; }

            set
            {
                _defaultBoundingBox = value;
                // Keeps the world-space box in step with the new default box.
                SetBoundingBox();
            }
        }

        /// <summary>
        /// Determines if the objects bounding box is drawn.
        /// </summary>
        [Category("Object")]
        [Description("If true, the object's bounding box will be visible.")]
        [DisplayName("Bounding Box Visible")]
        [ReloadOnSet()]
        public bool IsBoundingBoxVisible
        {
            get { return _isBoundingBoxVisible; }

            set { _isBoundingBoxVisible = value; }
        }

        /// <summary>
        /// Determines if the object wil collide with scene collision objects.
        /// </summary>
        [Description("If true, the object will collide with other collision objects.")]
        [DisplayName("Collision Enabled")]
        [Category("Object")]
        public bool IsCollisionEnabled
        {
            get { return _isCollisionEnabled; }

            set { _isCollisionEnabled = value; }
        }

        /// <summary>
        /// Determines if the object's transformation matrix has been overriden.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore()]
        public bool IsTransformationOverriden
        {
            get { return _isTransformationOverriden; }

            set { _isTransformationOverriden = value; }
        }

        #endregion

        /// <summary>
        /// Creates a new instance of the ObjectX class.
        /// </summary>
        public ObjectX()
        {

        }

        /// <summary>
        /// Creates a new instance of the ObjectX class.
        /// </summary>
        /// <param name="contentName">The file name for the content this object will load.</param>
        public ObjectX(string contentName)
        {
            _contentName = contentName;
        }

        /// <summary>
        /// Creates a new instance of the ObjectX class with the same values as another object.
        /// </summary>
        /// <param name="objectX">An object to copy from.</param>
        public ObjectX(ObjectX objectX)
        {
            _name = objectX._name;
            _contentName = objectX._contentName;

            _position = objectX._position;
            _orientation = objectX._orientation;
            _scale = objectX._scale;
            _defaultSize = objectX._defaultSize;
            _velocity = objectX._velocity;
            _rotationRate = objectX._rotationRate;
            _resizeRate = objectX._resizeRate;

            _isEnabled = objectX._isEnabled;
            _isVisible = objectX._isVisible;
            _isAutoTargetingEnabled = objectX._isAutoTargetingEnabled;
            _isDepthSorted = objectX._isDepthSorted;
            _isShadowCasting = objectX._isShadowCasting;
            _isCullable = objectX._isCullable;

            // The target reference is not copied. Update finds it again by name once the copy is
            // in a scene.
            _target = null;
            _targetName = objectX._targetName;

            _parentScene = objectX._parentScene;
            // This runs while the copy has no parent and no target, so the matrix holds only this
            // object's own scale, rotation and position.
            SetTransformationMatrix();

            // The copy does not start with any parent or child links.
            _parentObject = null;
            _parentObjectName = null;
            _childObjectNames = new List<string>();

            _boundingBox = objectX._boundingBox;
            _defaultBoundingBox = objectX._defaultBoundingBox;
            _collisionBox = objectX._collisionBox;
            _isBoundingBoxVisible = objectX._isBoundingBoxVisible;
            _isCollisionEnabled = objectX._isCollisionEnabled;

            _isTransformationOverriden = objectX._isTransformationOverriden;
        }

        public override string ToString()
        {
            return _name;
        }

        #region Matrix transformations

        /// <summary>
        /// Updates the transformation matrix.
        /// </summary>
        public void SetTransformationMatrix()
        {
            if (_isAutoTargetingEnabled && _target != null)
            {
                // The inverted look-at view is a world matrix whose forward axis is -Z. Negating
                // the X and Z scale turns the object half a turn about Y, so its +Z axis points at
                // the target.
                _transformation = Matrix.CreateScale(new Vector3(-_scale.X, _scale.Y, -_scale.Z)) *
                    Matrix.Invert(Matrix.CreateLookAt(_position, TargetPosition, Vector3.Up));
            }
            else
            {
                // XNA uses row vectors, so this applies scale first, then rotation, then
                // translation. Yaw uses the Y component and pitch uses the X component.
                _transformation = Matrix.CreateScale(_scale) *
                    Matrix.CreateFromYawPitchRoll(_orientation.Y, _orientation.X, _orientation.Z) *
                    Matrix.CreateTranslation(_position);
            }

            // If this object has a parent, compute the new position relative to its parent.
            if (_parentObject != null)
                _transformation *= _parentObject._transformation;
        }

        /// <summary>
        /// Updates the bounding box.
        /// </summary>
        public void SetBoundingBox()
        {
            // The default box is scaled and then moved, but it is not rotated. For example, a min
            // of -0.5, a scale of 2 and a position of (10,0,0) give a min of (9,-1,-1).
            _boundingBox.Min = _defaultBoundingBox.Min * Scale + AbsolutePosition;
            _boundingBox.Max = _defaultBoundingBox.Max * Scale + AbsolutePosition;
        }

        #endregion

        #region XNA Methods

        public virtual void LoadContent(GraphicsDevice device, ContentManager content)
        {
            // Only the first object to load creates and loads the shared box visual.
            if (_boundingBoxVisual == null)
            {
                _boundingBoxVisual = new Box();
                _boundingBoxVisual.LoadContent(device, content);
            }

            // The matrix has to be built before the bounding box, because the box reads
            // AbsolutePosition from it.
            SetTransformationMatrix();
            SetBoundingBox();
        }

        public virtual void UnloadContent()
        {

        }

        public virtual void Update(GameTime gameTime, GraphicsDevice device)
        {
            // Compute the new position and orientation of the object
            Vector3 oldPosition = _position;
            // The rates are per second, so each one is multiplied by the frame time in seconds.
            _position += _velocity * (float)gameTime.ElapsedGameTime.TotalSeconds;
            _orientation += _rotationRate * (float)gameTime.ElapsedGameTime.TotalSeconds;

            // The C# % operator keeps the sign, so each angle stays strictly between -2π and 2π.
            _orientation.X = _orientation.X % MathHelper.TwoPi;
            _orientation.Y = _orientation.Y % MathHelper.TwoPi;
            _orientation.Z = _orientation.Z % MathHelper.TwoPi;

            // This goes through Size, so the resize rate changes the scale in proportion to the
            // default size.
            Size += _resizeRate * (float)gameTime.ElapsedGameTime.TotalSeconds;

            // If this object has a scene, update its target and parent objects based on their names
            if (_parentScene != null)
            {
                // A name is looked up only while its reference is unresolved. If the lookup fails,
                // it is tried again on every frame.
                if (_targetName != null && _target == null)
                    _target = _parentScene.GetObject(_targetName);

                if (_parentObjectName != null && _parentObject == null)
                    _parentObject = _parentScene.GetObject(_parentObjectName);
            }

            // Update its transformation matrix only if its not being overriden
            if (!_isTransformationOverriden)
                SetTransformationMatrix();

            // The box is rebuilt even when the matrix is overridden, so it follows whatever matrix
            // was set.
            SetBoundingBox();

            // Check for collisions with the collision objects
            Vector3 collisionPosition;
            Vector3 collisionNormal;
            CollisionMesh collisionMesh;

            Vector3 objectPosition;
            Vector3 objectNewPosition;

            if (_isCollisionEnabled && _parentScene != null)
            {
                foreach (CollisionModel collisionObject in _parentScene.CollisionModels)
                {
                    // Make sure that we aren't checking for collisions against ourself
                    if (collisionObject != (ObjectX)this)
                    {
                        collisionMesh = collisionObject.CollisionMesh;

                        // Transform the the object positions into the model's space
                        objectPosition = Vector3.Transform(oldPosition, collisionObject.InverseTransformation);
                        // Both the start and end of this frame's movement are put into the model's
                        // local space, where its mesh is defined.
                        objectNewPosition = Vector3.Transform(Position, collisionObject.InverseTransformation);

                        // Both the object's scale and the model's scale are applied to the
                        // extents. For example, a half-extent of 0.5, a scale of 4 and a model
                        // scale of 2 give 1 in model space.
                        _collisionBox.min = (_defaultBoundingBox.Min * Scale)/collisionObject.Scale;
                        _collisionBox.max = (_defaultBoundingBox.Max * Scale) /collisionObject.Scale;

                        if (collisionMesh.BoxMove(_collisionBox, objectPosition, objectNewPosition,
                            1, 0, 3, out collisionPosition, out collisionNormal))
                        {
                            // Transform the reported collision position and normal back into world space
                            collisionPosition = Vector3.Transform(collisionPosition, collisionObject.Transformation);
                            // Normals use TransformNormal so that the model's translation does not
                            // move them.
                            collisionNormal = Vector3.TransformNormal(collisionNormal, collisionObject.Transformation);

                            // Respond to the collision
                            RespondToCollision(collisionPosition, collisionNormal);

                            // Update our transformation matrix once more
                            if (!_isTransformationOverriden)
                                SetTransformationMatrix();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// By default the object is placed at the reported contact point. Subclasses can override
        /// this to react differently.
        /// </summary>
        protected virtual void RespondToCollision(Vector3 collisionPosition, Vector3 collisionNormal)
        {
            Position = collisionPosition;
        }

        public virtual void Draw(GameTime gameTime, GraphicsDevice device, Effect effect)
        {
            //If the bounding box is visable for this object, draw its bounding box
            if (_isBoundingBoxVisible)
            {
                // The visual is shared, so it is reshaped to this object's box each time it is
                // drawn.
                _boundingBoxVisual.ConformToBoundingBox(_boundingBox);
                _boundingBoxVisual.ParentScene = ParentScene;
                _boundingBoxVisual.Draw(gameTime, device, effect);
            }
        }

        #endregion
    }
}
