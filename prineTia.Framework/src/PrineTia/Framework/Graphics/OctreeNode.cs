using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace PrineTia.Framework.Graphics
{
	/// <summary>
	/// Represents a node of an octree.
	/// </summary>
	public class OctreeNode
	{
		#region Fields

		/// <summary>
		/// The depth is 0 at the root and grows by one per level, bounded by Octree.MaximumDepth
		/// when splitting.
		/// </summary>
		private int _depth;

		private Vector3 _center;
		private float _width;

		private BoundingBox _bounds;

		private OctreeNode _parent = null;
		private List<OctreeNode> _children = new List<OctreeNode>();

		/// <summary>
		/// Holds only objects that no child fully contains, or all objects while the node has no
		/// children.
		/// </summary>
		private List<ObjectX> _objects = new List<ObjectX>();

		#endregion

		#region Properties

		/// <summary>
		/// Counts objects recursively across this node and all of its descendants.
		/// </summary>
		public int TotalCount
		{
			get
			{
				int total = _objects.Count;
				foreach (OctreeNode node in _children)
				{
					total += node.TotalCount;
				}
				return total;
			}
		}
		
		#endregion

		/// <summary>
		/// Creates a new octree node.
		/// </summary>
		/// <param name="center">Center of the octree.</param>
		/// <param name="width">Width of the octree.</param>
		/// <param name="parent">Reference to the parent node.</param>
		public OctreeNode(Vector3 center, float width, OctreeNode parent)
		{
			_center = center;
			_width = width;

			_bounds = new BoundingBox(center - new Vector3(width / 2), center + new Vector3(width / 2));

			_parent = parent;
			if (parent == null)
			{
				_depth = 0;
			}
			else
			{
				_depth = parent._depth + 1;
			}
		}

		/// <summary>
		/// Updates the position of the objects in the node.
		/// </summary>
		public void Update()
		{
			// Update the positions of the objects in this node.
			for (int i = 0; i < _objects.Count; )
			{
				ObjectX obj = _objects[i];

				// If the object still needs to stay in this node, move on to next object.
				if (Contains(obj) == ContainmentType.Contains)
				{
					i++;
				}
				else
				{
					// Remove object from this list.
					_objects.RemoveAt(i);

					// Add object in the proper node.
					OctreeNode parent = _parent;
					while (parent != null)
					{
						// If the object belongs in the parent octants, add it there.
						if (parent.Contains(obj) == ContainmentType.Contains)
						{
							parent.AddObject(obj);
							break;
						}

						parent = parent._parent;
					}

					// If no node contained the object, throw an exception.
					if (parent == null)
						throw new Exception(string.Format("The object named {0} has moved outside the bounds of the scene.", obj.Name));
				}
			}

			// Update positions for child objects.
			foreach (OctreeNode node in _children)
				node.Update();
		}

		/// <summary>
		/// Draws the octree bounds.
		/// </summary>
		/// <param name="device">Graphics device to use for drawing.</param>
		public void Draw(GameTime gameTime, GraphicsDevice device, Box box)
		{
			// Draw the bounds of this octree node.
			box.ConformToBoundingBox(_bounds);
			box.Draw(gameTime, device, null);

			// Draw the child octrees.
			foreach (OctreeNode child in _children)
				child.Draw(gameTime, device, box);
		}
		
		/// <summary>
		/// Add an object to this octree node.
		/// </summary>
		/// <param name="objectToAdd">The object to add to the octree node.</param>
		public void AddObject(ObjectX objectToAdd)
		{
			// If the node has children, add the object to a child.
			if (_children.Count > 0)
			{
				// For each child, check if the object belongs in the child's bounds.
				foreach (OctreeNode node in _children)
				{
					if (node.Contains(objectToAdd) == ContainmentType.Contains)
					{
						node.AddObject(objectToAdd);
						return;
					}
				}
			}
			else if (_objects.Count >= Octree.MaximumDensity)
			{
				_objects.Add(objectToAdd);
				if (_depth < Octree.MaximumDepth)
					Split();

				return;
			}

			_objects.Add(objectToAdd);
		}

		/// <summary>
		/// Removes the given object from the octants if the octants contains it.
		/// </summary>
		/// <param name="objectToRemove">The object to remove.</param>
		public bool RemoveObject(ObjectX objectToRemove)
		{
			// If the given object is contained in this octant, remove it.
			if (_objects.Contains(objectToRemove))
			{
				_objects.Remove(objectToRemove);
				return true;
			}

			// Otherwise, search for the object in child octants.
			foreach (OctreeNode node in _children)
			{
				// An object may have moved outside the bounds of the child that holds it, so
				// every child is searched.
				if (node.RemoveObject(objectToRemove))
				{
					// Since this object was found, return true.
					return true;
				}
			}

			// If the object was never found, return false.
			return false;
		}

		/// <summary>
		/// Get a list of all objects that are visible by the given camera.
		/// </summary>
		/// <param name="camera">Camera whose frustum should be used to determine object visibility.</param>
		/// <param name="visibleObjectList">List that the visible objects are added to.</param>
		public void GetVisibleObjects(Camera camera, List<ObjectX> visibleObjectList)
		{
			// If the octant intersects the frustum.
			if (camera.Frustum.Contains(_bounds) != ContainmentType.Disjoint)
			{
				// Get all visible objects in child octants.
				foreach (OctreeNode node in _children)
				{
					node.GetVisibleObjects(camera, visibleObjectList);
				}

				// Add all visible objects in this octant.
				foreach (ObjectX obj in _objects)
				{
					visibleObjectList.Add(obj);
				}
			}
		}

		/// <summary>
		/// Checks whether the given object is contained within this nodes bounds.
		/// </summary>
		/// <param name="obj">The object to check for containment.</param>
		/// <returns>True if the given object's bounding box is contained within this nodes bounds.</returns>
		public ContainmentType Contains(ObjectX obj)
		{
			return _bounds.Contains(obj.BoundingBox);
		}

		#region Helper Methods

		/// <summary>
		/// Split this node into sub-nodes.
		/// </summary>
		private void Split()
		{
			// Each child is half as wide and centred a quarter-width from the parent centre along
			// each axis. For a width of 8, the children are 4 wide at offsets of ±2.
			float quarterWidth = _width / 4;
			float halfWidth = _width / 2;

			_children.Add(new OctreeNode(_center + new Vector3(-1, -1, -1) * quarterWidth, halfWidth, this));
			_children.Add(new OctreeNode(_center + new Vector3(-1, -1, 1) * quarterWidth, halfWidth, this));
			_children.Add(new OctreeNode(_center + new Vector3(-1, 1, -1) * quarterWidth, halfWidth, this));
			_children.Add(new OctreeNode(_center + new Vector3(-1, 1, 1) * quarterWidth, halfWidth, this));
			_children.Add(new OctreeNode(_center + new Vector3(1, -1, -1) * quarterWidth, halfWidth, this));
			_children.Add(new OctreeNode(_center + new Vector3(1, -1, 1) * quarterWidth, halfWidth, this));
			_children.Add(new OctreeNode(_center + new Vector3(1, 1, -1) * quarterWidth, halfWidth, this));
			_children.Add(new OctreeNode(_center + new Vector3(1, 1, 1) * quarterWidth, halfWidth, this));

			DistributeObjects();
		}

		/// <summary>
		/// Distribute objects to the children.
		/// </summary>
		private void DistributeObjects()
		{
			List<ObjectX> newList = new List<ObjectX>();

			bool found = false;
			foreach (ObjectX obj in _objects)
			{
				found = false;
				foreach (OctreeNode node in _children)
				{
					// Only objects that fit entirely inside a child move down. Straddling objects
					// remain in this node's new list.
					if (node.Contains(obj) == ContainmentType.Contains)
					{
						node.AddObject(obj);
						found = true;
						break;
					}
				}

				if (!found)
				{
					newList.Add(obj);
				}
			}

			_objects = newList;
		}

		/// <summary>
		/// Returns a string description of the octree.
		/// </summary>
		public override string ToString()
		{
			return string.Format("Count = {0}, Children = {1}", _objects.Count, _children.Count);
		}
		
		#endregion
	}
}
