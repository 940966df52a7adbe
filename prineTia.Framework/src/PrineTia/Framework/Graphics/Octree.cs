/*
 * Wraps a root OctreeNode centred at the origin and passes scene operations to it: adding and
 * removing objects, per-frame updates, drawing, and collecting the objects a camera can see. The
 * tree owns a Box, attached to the scene and made visible, which it hands to the node's Draw; the
 * Box's content is loaded and unloaded through this class.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace PrineTia.Framework.Graphics
{
    public class Octree
    {
        /// <summary>
        /// Public static settings shared by every Octree; this class does not read them itself.
        /// </summary>
        public static int MaximumDensity = 5;
        public static int MaximumDepth = 10;

        private OctreeNode _rootNode;
        private Box _box = new Box();

        public int TotalCount
        {
            get { return _rootNode.TotalCount; }
        }

        public Octree(Scene scene, float width)
        {
            _rootNode = new OctreeNode(Vector3.Zero, width, null);

            _box.ParentScene = scene;
            _box.IsVisible = true;
        }

        public void LoadContent(GraphicsDevice device, ContentManager content)
        {
            _box.LoadContent(device, content);
        }

        public void UnloadContent()
        {
            _box.UnloadContent();
        }

        public void Update()
        {
            _rootNode.Update();
        }

        public void Draw(GameTime gameTime, GraphicsDevice device)
        {
            _rootNode.Draw(gameTime, device, _box);
        }
   
        public void AddObject(ObjectX objectToAdd)
        {
            // The transformation and bounding box are refreshed first so the containment test uses
            // the object's current placement; an object only partly inside the root bounds is
            // rejected with an exception.
            objectToAdd.SetTransformationMatrix();
            objectToAdd.SetBoundingBox();

            if (_rootNode.Contains(objectToAdd) != ContainmentType.Contains)
            {
                throw new Exception(string.Format("The object named {0} is outside the bounds of the scene.", objectToAdd.Name));
            }

            _rootNode.AddObject(objectToAdd);
        }

        public void RemoveObject(ObjectX objectToRemove)
        {
            _rootNode.RemoveObject(objectToRemove);
        }

        /// <summary>
        /// Replaces the root with an empty one, which drops every object; the new width may differ
        /// from the constructor's.
        /// </summary>
        public void ClearObjects(float width)
        {
            _rootNode = new OctreeNode(Vector3.Zero, width, null);
        }

        public void GetVisibleObjects(Camera camera, List<ObjectX> visibleObjectList)
        {
            _rootNode.GetVisibleObjects(camera, visibleObjectList);
        }

        public override string ToString()
        {
            return string.Format("Count = {0}", TotalCount);
        }
    }
}
