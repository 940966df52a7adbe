/*
 * Extends ModelX with a collision mesh built from the loaded model and with the inverse of the
 * model's transformation. LoadContent must run before CollisionMesh is used, since the mesh is
 * created there at the current subdivision level. Update refreshes the inverse after the base
 * class updates. Designer and XML attributes let the subdivision level and the collision flag be
 * edited and saved, while the mesh and the inverse are kept out of serialization.
 */
using System.ComponentModel;
using System.Xml.Serialization;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

using BoxCollider;

using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics
{
    [XmlSerializable]
    [DisplayName("Collision Model")]
    public class CollisionModel : ModelX
    {
        private uint _subdivisionLevel = 4;
        private bool _isUsedInCollisions = true;
        private CollisionMesh _collisionMesh;
        private Matrix _inverseTransformation;

        [Browsable(false), XmlIgnore]
        public CollisionMesh CollisionMesh
        {
            get { return _collisionMesh; }
        }

        [ReloadOnSet, Description("Level of subdivision controlling the accuracy of collisions.  [1, 6]"), Category("Collision Model"), DisplayName("Subdivision Level")]
        public uint SubdivisionLevel
        {
            get { return _subdivisionLevel; }
            // Out-of-range values are clamped, so 0 becomes 1 and 9 becomes 6; a new level only
            // affects a mesh built by a later LoadContent.
            set { _subdivisionLevel = (uint)MathHelper.Clamp(value, 1, 6); }
        }

        [XmlIgnore, Browsable(false)]
        public Matrix InverseTransformation
        {
            get { return _inverseTransformation; }
        }

        [Category("Collision Model"), DisplayName("Used in Collisions"), Description("If true, the model will be used in collision tests.")]
        public bool IsUsedInCollisions
        {
            get { return _isUsedInCollisions; }
            set { _isUsedInCollisions = value; }
        }


        public CollisionModel()
        { }

        public CollisionModel(string modelName)
            : base(modelName)
        { }

        /// <summary>
        /// Takes the source's mesh reference, subdivision level and collision flag, on top of what
        /// the base copy constructor copies.
        /// </summary>
        public CollisionModel(CollisionModel collisionModel)
            : base(collisionModel)
        {
            _collisionMesh = collisionModel._collisionMesh;
            _subdivisionLevel = collisionModel._subdivisionLevel;
            _isUsedInCollisions = collisionModel._isUsedInCollisions;
        }

        public override void LoadContent(GraphicsDevice device, ContentManager content)
        {
            base.LoadContent(device, content);

            // Runs after base.LoadContent, so the mesh and the inverse are built from Model and
            // Transformation as the base left them.
            _collisionMesh = new CollisionMesh(Model, _subdivisionLevel);
            _inverseTransformation = Matrix.Invert(Transformation);
        }

        public override void Update(GameTime gameTime, GraphicsDevice device)
        {
            base.Update(gameTime, device);

            // Recomputed every frame after the base update so it matches the current
            // Transformation.
            _inverseTransformation = Matrix.Invert(Transformation);
        }
    }
}
