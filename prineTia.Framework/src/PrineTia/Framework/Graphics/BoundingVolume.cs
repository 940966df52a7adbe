using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics
{
    /// <summary>
    /// Represents a base class for creating bounding volumes.
    /// </summary>
    [XmlSerializable()]
    public abstract class BoundingVolume : ToolObject
    {
        /// <summary>
        /// Pairs a tracked object with its state at the last test, so events fire only when that
        /// state changes.
        /// </summary>
        private class RegisteredObject
        {
            public ObjectX Object;
            public bool IsIntersecting;

            public RegisteredObject(ObjectX obj, bool isIntersecting)
            {
                Object = obj;
                IsIntersecting = isIntersecting;
            }
        }

        private List<RegisteredObject> _registeredObjects = new List<RegisteredObject>();

        public delegate void IntersectionEventHandler(object sender, IntersectionEventArgs e);

        /// <summary>
        /// Provides data for the Intersect events.
        /// </summary>
        public class IntersectionEventArgs : EventArgs
        {
            public ObjectX IntersectingObject;

            /// <summary>
            /// Creates a new instance of the IntersectionEventArgs class.
            /// </summary>
            /// <param name="intersectingObject">The object that entered or left the volume.</param>
            public IntersectionEventArgs(ObjectX intersectingObject)
            {
                IntersectingObject = intersectingObject;
            }
        }

        private IntersectionEventHandler _objectEnterHandler;
        private IntersectionEventHandler _objectLeaveHandler;

        #region Accessors

        /// <summary>
        /// Occurs when a tested object intersects this bounding volume.
        /// </summary>
        public event IntersectionEventHandler ObjectEnter
        {
            add { _objectEnterHandler += value; ; }
            remove { _objectEnterHandler -= value; }
        }

        /// <summary>
        /// Occurs when a tested object leaves the bounding volume.
        /// </summary>
        public event IntersectionEventHandler ObjectLeave
        {
            add { _objectLeaveHandler += value; ; }
            remove { _objectLeaveHandler -= value; }
        }

        /// <summary>
        /// The members below hide the base members with new versions that are not virtual. Code
        /// holding an ObjectX reference still reaches the base members.
        /// </summary>
        [XmlIgnore()]
        [Browsable(false)]
        protected BoundingBox BoundingBox
        {
            get { return base.BoundingBox; }
        }

        [Browsable(false)]
        [XmlIgnore()]
        protected BoundingBox DefaultBoundingBox
        {
            get { return base.DefaultBoundingBox; }

            set { base.DefaultBoundingBox = value; }
        }

        /// <summary>
        /// These always read as off or zero and ignore any value set, so the editor and serializer
        /// do not expose them.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore()]
        public bool IsAutoTargetingEnabled
        {
            get { return false; }

            set { }
        }

        [XmlIgnore()]
        [Browsable(false)]
        public bool IsBoundingBoxVisible
        {
            get { return false; }

            set { }
        }

        [Browsable(false)]
        [XmlIgnore()]
        public bool IsCollisionEnabled
        {
            get { return false; }

            set { }
        }

        [Browsable(false)]
        [XmlIgnore()]
        public Vector3 Orientation
        {
            get { return Vector3.Zero; }

            set { }
        }

        [Browsable(false)]
        [XmlIgnore()]
        public float OrientationX
        {
            get { return 0; }

            set { }
        }

        [XmlIgnore()]
        [Browsable(false)]
        public float OrientationY
        {
            get { return 0; }

            set { }
        }

        [XmlIgnore()]
        [Browsable(false)]
        public float OrientationZ
        {
            get { return 0; }

            set { }
        }

        [XmlIgnore()]
        [Browsable(false)]
        public Vector3 RotationRate
        {
            get { return Vector3.Zero; }

            set { }
        }

        [XmlIgnore()]
        [Browsable(false)]
        public float RotationRateX
        {
            get { return 0; }

            set { }
        }

        [Browsable(false)]
        [XmlIgnore()]
        public float RotationRateY
        {
            get { return 0; }

            set { }
        }

        [XmlIgnore()]
        [Browsable(false)]
        public float RotationRateZ
        {
            get { return 0; }

            set { }
        }

        [XmlIgnore()]
        [Browsable(false)]
        public string TargetName
        {
            get { return null; }

            set { }
        }

        #endregion

        public BoundingVolume() { }

        public BoundingVolume(BoundingVolume boundingVolume)
            : base(boundingVolume)
        {
            // Each registration is copied, so the two volumes keep their own enter and leave state.
            _registeredObjects = boundingVolume._registeredObjects.ConvertAll(r => new RegisteredObject(r.Object, r.IsIntersecting));
        }

        #region Methods

        /// <summary>
        /// Tells this bounding volume to track a specified object, calling events when the object enters and leaves.
        /// </summary>
        /// <param name="testObject">The object to track.</param>
        public void RegisterTestObject(ObjectX testObject)
        {
            // The object's current state is recorded when it is registered, so an object already
            // inside the volume raises no enter event at that point.
            _registeredObjects.Add(new RegisteredObject(testObject, Intersects(testObject)));
        }

        public void UnregisterTestObject(ObjectX testObject)
        {
            for (int i = _registeredObjects.Count - 1; i >= 0; i--)
            {
                if (_registeredObjects[i].Object == testObject)
                    _registeredObjects.RemoveAt(i);
            }
        }

        #endregion

        #region XNA Methods

        public override void Update(GameTime gameTime, GraphicsDevice device)
        {
            // The base update runs first, so the volume's box is current before any object is
            // tested.
            base.Update(gameTime, device);

            bool isIntersecting;
            foreach (RegisteredObject rObj in _registeredObjects)
            {
                isIntersecting = Intersects(rObj.Object);

                // Events fire only on a change. Enter fires when the object starts intersecting
                // and Leave fires when it stops.
                if (isIntersecting != rObj.IsIntersecting)
                {
                    if (isIntersecting)
                    {
                        if (_objectEnterHandler != null)
                            _objectEnterHandler(this, new IntersectionEventArgs(rObj.Object));
                    }
                    else if (_objectLeaveHandler != null)
                        _objectLeaveHandler(this, new IntersectionEventArgs(rObj.Object));
                }
                // The state is saved even when no handler is attached, so late subscribers are not
                // sent stale transitions.
                rObj.IsIntersecting = isIntersecting;
            }
        }

        #endregion

        #region Virtual methods

        /// <summary>
        /// Determines if an object intersects this volume.
        /// </summary>
        /// <param name="testObject">The object to determine intersection.</param>
        /// <returns>True if the object intersects this volume, otherwise false.</returns>
        public abstract bool Intersects(ObjectX testObject);

        /// <summary>
        /// Determines if an object is contained within this volume.
        /// </summary>
        /// <param name="testObject">The object to determine if it is contained.</param>
        /// <returns>True if the object is contained within this volume, otherwise false.</returns>
        public abstract bool Contains(ObjectX testObject);

        #endregion
    }
}
