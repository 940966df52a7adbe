using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using PrineTia.Framework.Graphics.RenderPasses;
using PrineTia.Framework.Design;
using System.Drawing.Design;

namespace PrineTia.Framework.Graphics
{
	/// <summary>
	/// Represents a 3D world.
	/// </summary>
	[XmlSerializable]
	public class Scene
	{
		private float _size = 500f;
		private Dictionary<string, ObjectX> _objectList = new Dictionary<string, ObjectX>();
		private Dictionary<string, ObjectX> _nonCullableObjectList = new Dictionary<string, ObjectX>();
		private List<DepthSortEntry> _depthSortedObjectList = new List<DepthSortEntry>();
		private List<ObjectX> _visibleObjectList = new List<ObjectX>();

		private Octree _octree;
		private Vector4 _ambientLightColor = new Vector4(0.1f, 0.1f, 0.1f, 1);
		private bool _isOctreeVisible;

		private Camera _camera;
		private string _cameraName;

		private List<CollisionModel> _collisionModels = new List<CollisionModel>();

		private string _shadowLightName;
		private bool _isSoftShadowEnabled;
		private List<Graphics.RenderPasses.RenderPass> _renderPasses =
			new List<PrineTia.Framework.Graphics.RenderPasses.RenderPass>();
		private PrineTia.Framework.Graphics.RenderPasses.RenderPass _currentRenderPass;
		private SpriteBatch _spriteBatch;


		/// <summary>
		/// Gets and sets the size of the scene, which is the scene's width, height, and depth.
		/// </summary>
		/// <remarks>
		/// <para>The size defaults to 500.  Changing the size rebuilds the scene with
		/// its current objects.</para>
		/// </remarks>
		[DisplayName("Size")]
		[Description("Size of the cube the scene is contained in.")]
		[Category("Scene")]
		public float Size
		{
			get
			{
				return _size;
			}
			set
			{
				_size = value;
				// Only the octree is rebuilt, so the objects keep their parents and children.
				foreach (ObjectX objectX in _objectList.Values)
				{
					if (objectX.IsCullable)
					{
						_octree.RemoveObject(objectX);
					}
				}

				_octree.ClearObjects(_size);

				foreach (ObjectX objectX in _objectList.Values)
				{
					if (objectX.IsCullable)
					{
						_octree.AddObject(objectX);
					}
				}
			}
		}

		/// <summary>
		/// Gets and sets the name of the camera that will be the active camera.
		/// </summary>
		/// <remarks>
		/// <para>If a camera with the given name cannot be found in the scene, or the name is null,
		/// the rendering will throw.</para>
		/// </remarks>
		[Category("Scene")]
		[DisplayName("Camera")]
		[Description("Name of the camera to view the scene from.")]
		[TypeConverter(typeof(ObjectXConverter<Camera>))]
		[NotNullable]
		public string CameraName
		{
			get
			{
				return _cameraName;
			}
			set
			{
				_cameraName = value;
				// The camera is looked up by name lazily in Update or Draw, so a rename takes
				// effect on the next frame.
				_camera = null;
			}
		}

		/// <summary>
		/// Gets the camera with the name CameraName.
		/// </summary>
		/// <remarks>
		/// <para>If CameraName is null or no camera with the given name exists in the scene,
		/// the camera will be null.</para>
		/// </remarks>
		[XmlIgnore]
		[Browsable(false)]
		public Camera Camera
		{
			get
			{
				return _camera;
			}
		}

		/// <summary>
		/// Gets and sets the color of the ambient light.
		/// </summary>
		/// <remarks>
		/// <para>The ambient light color defaults to dark gray.</para>
		/// </remarks>
		[Editor(typeof(XNAColorEditor), typeof(UITypeEditor))]
		[Description("Color of the ambient light in the scene.")]
		[DisplayName("Ambient Light Color")]
		[TypeConverter(typeof(XNAColorConverter))]
		[Category("Scene")]
		public Color AmbientLightColor
		{
			get
			{
				return new Color(_ambientLightColor);
			}
			set
			{
				_ambientLightColor = value.ToVector4();
			}
		}

		/// <summary>
		/// Gets and sets the light that will be used to calculate shadows.
		/// </summary>
		/// <remarks>
		/// <para>If the shadow light name is null, shadows will be disabled.</para>
		/// </remarks>
		[Description("Name of the light used to calculate shadows.")]
		[Category("Scene")]
		[DisplayName("Shadow Light")]
		[TypeConverter(typeof(ObjectXConverter<DirectionalLight>))]
		[ReloadOnSet]
		public string ShadowLightName
		{
			get
			{
				return _shadowLightName;
			}
			set
			{
				_shadowLightName = value;
			}
		}

		/// <summary>
		/// Gets and sets whether or not the scene should have soft shadows.
		/// </summary>
		[Description("If true, shadows will be softened.")]
		[ReloadOnSet]
		[Category("Scene")]
		[DisplayName("Soft Shadows")]
		public bool IsSoftShadowEnabled
		{
			get
			{
				return _isSoftShadowEnabled;
			}
			set
			{
				_isSoftShadowEnabled = value;
			}
		}

		/// <summary>
		/// Gets a list of all the collidable objects in the scene.
		/// </summary>
		[XmlIgnore]
		[Browsable(false)]
		public List<CollisionModel> CollisionModels
		{
			get
			{
				return _collisionModels;
			}
		}

		/// <summary>
		/// Gets and sets an array of all objects in the scene.
		/// </summary>
		/// <remarks>
		/// <para>Setting the array causes the scene to recalculate its variables, which can be expensive.</para>
		/// </remarks>
		[Browsable(false)]
		public ObjectX[] Objects
		{
			get
			{
				ObjectX[] objects = new ObjectX[_objectList.Count];
				_objectList.Values.CopyTo(objects, 0);
				return objects;
			}
			set
			{
				Reconstruct(value);
			}
		}

		/// <summary>
		/// Gets the list that stores all visible objects in the scene after an update has occured.
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		public List<ObjectX> VisibleObjectList
		{
			get
			{
				return _visibleObjectList;
			}
		}

		/// <summary>
		/// Gets and sets whether or not the octree is visible.
		/// </summary>
		/// <remarks>
		/// <para>False by default.</para>
		/// </remarks>
		[Description("If true, the octree will be drawn in the scene.")]
		[Category("Scene")]
		[DisplayName("Octree Visible")]
		public bool IsOctreeVisible
		{
			get
			{
				return _isOctreeVisible;
			}
			set
			{
				_isOctreeVisible = value;
			}
		}

		/// <summary>
		/// Gets and sets the render passes that will be used to render the scene.
		/// </summary>
		[Description("List of render passes used to draw the scene.")]
		[Editor(typeof(ListEditor<RenderPass>), typeof(UITypeEditor))]
		[ReloadOnSet]
		[NotNullable]
		[DisplayName("Render Passes")]
		[Category("Scene")]
		public List<PrineTia.Framework.Graphics.RenderPasses.RenderPass> RenderPasses
		{
			get
			{
				return _renderPasses;
			}
			set
			{
				if (value == null)
				{
					throw new Exception("The render passes list cannot be set to null.");
				}

				_renderPasses = value;
			}
		}

		/// <summary>
		/// Gets the current render pass being used to render the scene.
		/// </summary>
		[XmlIgnore]
		[Browsable(false)]
		public Graphics.RenderPasses.RenderPass CurrentRenderPass
		{
			get
			{
				return _currentRenderPass;
			}
		}


		/// <summary>
		/// Construct a new scene.
		/// </summary>
		public Scene()
		{
            // The octree is built with the default size; changing Size later clears it and
            // rebuilds it with the new size.
            _octree = new Octree(this, _size);
		}


		/// <summary>
		/// Resets the octree and removes all the objects currently in the scene.
		/// </summary>
		/// <param name="objects">An array of objects to add to the scene.</param>
		private void Reconstruct(ObjectX[] objects)
		{
			// Clearing detaches every child from its parent, so parent and child names in the
			// incoming objects are kept as they are and are not relinked here.
			ClearObjects();

			foreach (ObjectX objectX in objects)
			{
				objectX.ParentScene = this;
				objectX.SetTransformationMatrix();
				// A duplicate name throws here partway through, and leaves the scene holding only
				// the objects added so far.
				_objectList.Add(objectX.Name, objectX);

				if (objectX.IsCullable)
				{
					_octree.AddObject(objectX);
				}
				else
				{
					_nonCullableObjectList.Add(objectX.Name, objectX);
				}
			}
		}

		/// <summary>
		/// Loads content for the scene.
		/// </summary>
		/// <param name="device">Graphics device to use for rendering.</param>
		/// <param name="content">Content manager used to load files.</param>
		/// <remarks>
		/// <para>In addition to loading content for the scene, any light that should
		/// be used to cast shadows is set.</para>
		/// </remarks>
		public virtual void LoadContent(GraphicsDevice device, ContentManager content)
		{
			foreach (ObjectX objectX in _objectList.Values)
			{
				objectX.LoadContent(device, content);
			}

			_octree.LoadContent(device, content);

			// Make sure the required render passes exist and are in the desired rendering order
			if (!_renderPasses.Exists(IsSceneRenderPass))
			{
				// Scene drawing always needs a scene pass, so one is put at the front when the
				// list has none; any shadow pass inserted below goes ahead of it.
				_renderPasses.Insert(0, new PrineTia.Framework.Graphics.RenderPasses.SceneRenderPass());
			}

            ShadowRenderPass shadowRenderPass;

			if (_shadowLightName != null)
			{
				shadowRenderPass = _renderPasses.Find(IsShadowRenderPass) as ShadowRenderPass;

				if (shadowRenderPass == null)
				{
					shadowRenderPass = new ShadowRenderPass();
					// Index 0 makes the shadow pass run before the scene pass, so its result
					// exists when the scene is drawn.
					_renderPasses.Insert(0, shadowRenderPass);
				}

				shadowRenderPass.LightName = _shadowLightName;

				if (_isSoftShadowEnabled)
				{
					if (!_renderPasses.Exists(IsSoftShadowRenderPass))
					{
						// The soft shadow pass goes directly after the shadow pass, wherever that
						// pass is in the list.
						_renderPasses.Insert(_renderPasses.IndexOf(shadowRenderPass) + 1,
							new PrineTia.Framework.Graphics.RenderPasses.SoftShadowRenderPass());
					}
				}
				else
				{
					// Turning soft shadows off, or removing the shadow light, drops the passes on
					// the next load, so a serialized pass list tracks these flags.
					_renderPasses.RemoveAll(IsSoftShadowRenderPass);
				}
			}
			else
			{
				_renderPasses.RemoveAll(IsShadowRenderPass);
				_renderPasses.RemoveAll(IsSoftShadowRenderPass);
			}

			foreach (PrineTia.Framework.Graphics.RenderPasses.RenderPass renderPass in _renderPasses)
			{
				renderPass.LoadContent(device, content);
			}

			_spriteBatch = new SpriteBatch(device);
			// A new list is made instead of clearing the old one, so a list returned earlier by
			// VisibleObjectList is no longer updated.
			_visibleObjectList = new List<ObjectX>();
		}

		/// <summary>
		/// Unloads objects' content.
		/// </summary>
		public virtual void UnloadContent()
		{
			foreach (ObjectX objectX in _objectList.Values)
			{
				if (objectX != null)
				{
					objectX.UnloadContent();
				}
			}

			_octree.UnloadContent();

			foreach (PrineTia.Framework.Graphics.RenderPasses.RenderPass renderPass in _renderPasses)
			{
				if (renderPass != null)
				{
					renderPass.UnloadContent();
				}
			}

			if (_spriteBatch != null)
			{
				_spriteBatch.Dispose();
			}
		}

		/// <summary>
		/// Updates the scene.
		/// </summary>
		/// <param name="gameTime">Time elapsed since last update.</param>
		/// <param name="device">Graphics device to use for the update.</param>
		/// <remarks>
		/// <para>A camera with the name CameraName must exist in the scene or the scene will not update.</para>
		/// </remarks>
		public virtual void Update(GameTime gameTime, GraphicsDevice device)
		{
			// The camera cannot be looked up when CameraName is set, because objects may not be
			// loaded yet, so it is resolved on first use.
			if (_cameraName != null && _camera == null)
			{
				// GetObject throws when the name is missing; the cast gives null, and then the
				// throw below, when the object is not a Camera.
				_camera = GetObject(_cameraName) as Camera;
			}

			if (_camera == null)
			{
				throw new Exception("The camera must be set before the scene can be updated.");
			}

			// Lights are reassigned from scratch each frame in depth order, so the nearest lights
			// win the limited slots.
			EffectManager.ClearLights();

			_visibleObjectList.Clear();
			_depthSortedObjectList.Clear();
			_collisionModels.Clear();

			_octree.Update();
			// The camera gets an empty GameTime, so its frustum is fresh before culling, whatever
			// time has passed.
			_camera.Update(new GameTime(), device);
			// Only cullable objects inside the frustum are collected; cullable objects outside it
			// are not updated this frame.
			_octree.GetVisibleObjects(_camera, _visibleObjectList);

			CollisionModel collisionModel;

			// Loop through visible objects and handle updating, collisions, depth sorting
			foreach (ObjectX obj in _visibleObjectList)
			{
				collisionModel = obj as CollisionModel;

				if (collisionModel != null && collisionModel.IsUsedInCollisions)
				{
					_collisionModels.Add(collisionModel);
				}
			}

			foreach (ObjectX obj in _nonCullableObjectList.Values)
			{
				collisionModel = obj as CollisionModel;

				if (collisionModel != null && collisionModel.IsUsedInCollisions)
				{
					_collisionModels.Add(collisionModel);
				}
			}

			foreach (ObjectX obj in _visibleObjectList)
			{
				if (obj.IsEnabled)
				{
					obj.Update(gameTime, device);
				}

				if (obj.IsDepthSorted)
				{
					DepthSortObject(obj);
				}
			}

			foreach (ObjectX obj in _nonCullableObjectList.Values)
			{
				if (obj.IsEnabled)
				{
					obj.Update(gameTime, device);
				}

				if (obj.IsDepthSorted)
				{
					DepthSortObject(obj);
				}
			}

			// The sort uses DepthSortEntry's own comparison. Lights have negative distances and
			// the directional light is at 0, so both go ahead of meshes at positive distance,
			// assuming the sort is ascending.
			_depthSortedObjectList.Sort();

			ObjectX objectX;

			// Set the effects' variables
			foreach (DepthSortEntry entry in _depthSortedObjectList)
			{
				objectX = entry.Object;

				if (objectX is Light && (objectX as Light).IsOn)
				{
					// The shadow light uses its own slot and does not count against the normal
					// light limit.
					if (objectX.Name == _shadowLightName)
					{
						EffectManager.AssignShadowLight(objectX as DirectionalLight);
						continue;
					}

					if (!EffectManager.AssignLight(objectX as Light))
					{
						// Once the lights run out, the remaining normal lights are skipped, but a
						// later shadow light is still assigned.
						continue; // out of lights
					}
				}
			}

			EffectManager.AmbientLightColor = _ambientLightColor;
			EffectManager.CameraPosition = _camera.AbsolutePosition;
			EffectManager.Projection = _camera.ProjectionMatrix;
			EffectManager.View = _camera.ViewMatrix;
			EffectManager.IsShadowLightEnabled = !(_shadowLightName == null);

			// XACT must be updated to update the listener and emitter positions
			Audio.AudioManager.Update(_camera);
		}

		/// <summary>
		/// Draw objects in the scene.
		/// </summary>
		/// <param name="gameTime">Time elapsed since last draw.</param>
		/// <param name="device">Device to use for drawing.</param>
		/// <remarks>
		/// <para>A camera with the name CameraName must exist in the scene or the scene will not draw.  The
		/// cullable objects must be updated before calling this, or they won't be drawn properly.</para>
		/// </remarks>
		public virtual void Draw(GameTime gameTime, GraphicsDevice device)
		{
			if (_cameraName != null && _camera == null)
			{
				_camera = GetObject(_cameraName) as Camera;
			}

			if (_camera == null)
			{
				throw new Exception("The camera must be set before the scene can be drawn.");
			}

			if (_renderPasses.Count < 1)
			{
				return;
			}

			RenderTarget2D lastTarget = null;
			// Render passes may swap the depth buffer, so the screen's own buffer is kept to be
			// restored before the final blit.
			DepthStencilBuffer savedBuffer = device.DepthStencilBuffer;

			foreach (PrineTia.Framework.Graphics.RenderPasses.RenderPass renderPass in _renderPasses)
			{
				_currentRenderPass = renderPass;

				// Each pass reads the previous pass's output. The first pass gets null.
				renderPass.PreviousRenderTarget = lastTarget;
				renderPass.Begin(device, this);
				renderPass.DrawObjects(gameTime, device, _visibleObjectList, _nonCullableObjectList,
					_depthSortedObjectList);
				renderPass.End(device);

				lastTarget = renderPass.RenderTarget;
			}

			// Draw the remaining render target to the screen
			FillMode savedFillMode = device.RenderState.FillMode;
			// A wireframe fill mode set for the scene would make the full-screen sprite come out
			// as wireframe.
			device.RenderState.FillMode = FillMode.Solid;
			device.SetRenderTarget(0, null);
			device.DepthStencilBuffer = savedBuffer;
			_spriteBatch.Begin(SpriteBlendMode.None, SpriteSortMode.Deferred, SaveStateMode.SaveState);
			// Only the last pass's target reaches the screen. A final pass with no RenderTarget
			// would throw here.
			_spriteBatch.Draw(lastTarget.GetTexture(), Vector2.Zero, Color.White);
			_spriteBatch.End();
			device.RenderState.FillMode = savedFillMode;

			if (_isOctreeVisible)
			{
				_octree.Draw(gameTime, device);
			}
		}

		/// <summary>
		/// Draw objects in the scene to the cube map.
		/// </summary>
		/// <param name="gameTime">Time elapsed since last draw.</param>
		/// <param name="device">Device to use for drawing.</param>
		/// <param name="renderTarget">Render target to use for drawing.</param>
		/// <param name="face">Face to print the scene to.</param>
		/// <remarks>
		/// <para>A camera with the name CameraName must exist in the scene or the scene will not draw.  The
		/// cullable objects must be updated before calling this, or they won't be drawn properly.</para>
		/// </remarks>
		public virtual void Draw(GameTime gameTime, GraphicsDevice device, RenderTargetCube renderTarget,
			CubeMapFace face)
		{
			if (_cameraName != null && _camera == null)
			{
				_camera = GetObject(_cameraName) as Camera;
			}

			if (_camera == null)
			{
				throw new Exception("The camera must be set before the scene can be drawn.");
			}

			device.SetRenderTarget(0, renderTarget, face);
			device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Black, 1, 0);
			// The active camera is updated again here for this face. It is assumed that the caller
			// has already pointed the camera along the face.
			_camera.Update(new GameTime(), device);

			foreach (ObjectX obj in _visibleObjectList)
			{
				// Depth sorted objects are skipped here and drawn afterwards in sorted order, so
				// transparent objects go over opaque ones.
				if (obj.IsVisible && !obj.IsDepthSorted)
				{
					obj.Draw(gameTime, device, null);
				}
			}

			foreach (ObjectX obj in _nonCullableObjectList.Values)
			{
				if (obj.IsVisible && !obj.IsDepthSorted)
				{
					obj.Draw(gameTime, device, null);
				}
			}

			foreach (DepthSortEntry entry in _depthSortedObjectList)
			{
				if (entry.Object.IsVisible)
				{
					entry.Object.Draw(gameTime, device, null);
				}
			}

			device.SetRenderTarget(0, null);
		}

		private bool IsSceneRenderPass(PrineTia.Framework.Graphics.RenderPasses.RenderPass renderPass)
		{
			return renderPass is PrineTia.Framework.Graphics.RenderPasses.SceneRenderPass;
		}

		private bool IsShadowRenderPass(PrineTia.Framework.Graphics.RenderPasses.RenderPass renderPass)
		{
			return renderPass is ShadowRenderPass;
		}

		private bool IsSoftShadowRenderPass(PrineTia.Framework.Graphics.RenderPasses.RenderPass renderPass)
		{
			return renderPass is SoftShadowRenderPass;
		}

		private void DepthSortObject(ObjectX obj)
		{
			// The depth is the straight-line distance from the camera, not view-space z. For
			// example, an object at (3,4,0) with the camera at the origin gets 5.
			float distance = Vector3.Distance(_camera.AbsolutePosition, obj.AbsolutePosition);

			// z-distance must be lower for lights so they're rendered first. This keeps lights
			// and meshes the same distance apart, but gives priority to lights. If this isn't
			// done, some non-directional lights won't affect meshes, since the meshes
			// sometimes are draw before the lights.
			if (obj is Light)
			{
				distance *= -1;
			}

			// Directional light takes 3 lights--always sort it first
			if (obj is DirectionalLight)
			{
				// This comes after the negation, so a directional light ends up at exactly 0, not
				// at a negative value.
				distance = 0;
			}

			_depthSortedObjectList.Add(new DepthSortEntry(distance, obj));
		}

		/// <summary>
		/// Determines if the scene contains an object.
		/// </summary>
		/// <param name="name">Name of the object to check for.</param>
		/// <returns>True if the scene contains the object, false otherwise.</returns>
		public bool ContainsObject(string name)
		{
			return _objectList.ContainsKey(name);
		}

		/// <summary>
		/// Gets an object from the scene.
		/// </summary>
		/// <param name="name">Name of the object to retrieve</param>
		/// <returns>Object with the name specified.</returns>
		/// <remarks>
		/// <para>If the object was not found, the function will throw.</para>
		/// </remarks>
		public ObjectX GetObject(string name)
		{
			if (!_objectList.ContainsKey(name))
			{
				throw new Exception("The object named " + name + " could not be found in the scene.");
			}

			return _objectList[name];
		}

		/// <summary>
		/// Renames an object in the scene.
		/// </summary>
		/// <param name="oldName">Name of the object to rename.</param>
		/// <param name="newName">Name to change the object to.</param>
		public void RenameObject(string oldName, string newName)
		{
			if (ContainsObject(newName))
			{
				throw new Exception("An object named " + newName + " already exists in the scene.");
			}

			ObjectX obj = GetObject(oldName);

			_objectList.Remove(oldName);
			obj.Name = newName;
			// The key and Name are changed together so that the dictionary key always equals the
			// object's Name.
			_objectList.Add(newName, obj);

			// Cullable objects are stored in the octree by object, not by name, so only the flat
			// list needs its key changed.
			if (!obj.IsCullable)
			{
				_nonCullableObjectList.Remove(oldName);
				_nonCullableObjectList.Add(newName, obj);
			}

			if (obj.ParentObjectName != null)
			{
				ObjectX parent = GetObject(obj.ParentObjectName);
				parent.ChildObjectNames.Remove(oldName);
				parent.ChildObjectNames.Add(newName);
			}

			// Children are found by name, so they must point at the new name or GetObject will
			// fail later.
			foreach (string childName in obj.ChildObjectNames)
			{
				ObjectX child = GetObject(childName);
				child.ParentObjectName = newName;
			}
		}

		/// <summary>
		/// Adds an object to the scene.
		/// </summary>
		/// <param name="name">Name to give the object.</param>
		/// <param name="parentName">Name of the object to set as this object's parent.</param>
		/// <param name="objectToAdd">Object to add to the scene.</param>
		/// <remarks>
		/// <para>Adding an object will throw on the following events.
		/// 1) An object with the same name already exists in the scene.
		/// 2) objectToAdd is null.</para>
		/// </remarks>
		public void AddObject(string name, string parentName, ObjectX objectToAdd)
		{
			if (objectToAdd == null)
			{
				throw new Exception("A null object cannot be added to the scene.");
			}

			if (ContainsObject(name))
			{
				throw new Exception("An object named " + name + " already exists in the scene.");
			}

			if (parentName != null)
			{
				// The parent is looked up before any change is made, so a missing parent throws
				// and leaves the scene unchanged.
				ObjectX parent = GetObject(parentName);
				parent.ChildObjectNames.Add(name);
				objectToAdd.ParentObjectName = parentName;
			}

			objectToAdd.Name = name;
			objectToAdd.ParentScene = this;
			_objectList.Add(objectToAdd.Name, objectToAdd);

			if (objectToAdd.IsCullable)
			{
				_octree.AddObject(objectToAdd);
			}
			else
			{
				_nonCullableObjectList.Add(name, objectToAdd);
			}
		}

		/// <summary>
		/// Removes an object from the scene.
		/// </summary>
		/// <param name="name">Name of the object to be removed.</param>
		/// <remarks>
		/// <para>If an object with the name used does not exist in the scene, this function will throw.</para>
		/// </remarks>
		public void RemoveObject(string name)
		{
			ObjectX obj = GetObject(name);
			_objectList.Remove(name);

			if (obj.IsCullable)
			{
				_octree.RemoveObject(obj);
			}
			else
			{
				_nonCullableObjectList.Remove(name);
			}

			ObjectX newParent = null;

			if (obj.ParentObjectName != null)
			{
				// The parent must still be in the scene, or this throws after the object has
				// already been taken out of the lists.
				newParent = GetObject(obj.ParentObjectName);
			}

			// Set obj's parent as the parent of all of obj's children
			foreach (string childName in obj.ChildObjectNames)
			{
				if (newParent != null)
				{
					newParent.ChildObjectNames.Add(childName);
				}

				ObjectX child = GetObject(childName);
				child.ParentObjectName = obj.ParentObjectName;
			}

			obj.ChildObjectNames.Clear();

			if (newParent != null)
			{
				newParent.ChildObjectNames.Remove(name);
				obj.ParentObjectName = null;
			}

			obj.ParentScene = null;

			// Make sure the camera is removed if we are removing it
			if (obj == _camera)
			{
				_camera = null;
			}
		}

		/// <summary>
		/// Changes an object's parent.
		/// </summary>
		/// <param name="name">Name of the object whose parent is to be changed.</param>
		/// <param name="parentName">Name of the desired parent.</param>
		public void MoveObject(string name, string parentName)
		{
			ObjectX obj = GetObject(name);
			// This detaches the object's children, which move to its old parent, so only the
			// object itself changes parent.
			RemoveObject(name);
			AddObject(name, parentName, obj);
		}

		/// <summary>
		/// Clears all objects from the scene.
		/// </summary>
		public void ClearObjects()
		{
			List<string> objectNames = new List<string>();

			// Copy all object keys so they don't get modified in the remove statement
			// caused by changing an object's parent
			foreach (string key in _objectList.Keys)
			{
				objectNames.Add(key);
			}

			foreach (string key in objectNames)
			{
				RemoveObject(key);
			}

			_camera = null;
			// The octree is rebuilt with the current size.
			_octree.ClearObjects(_size);
			_collisionModels.Clear();
		}

		/// <summary>
		/// Makes an object cullable.
		/// </summary>
		/// <param name="objectToMakeCullable">Object to make cullable.</param>
		/// <remarks>
		/// <para>Calling this causes the object to be added to the octree and behave
		/// like any other cullable object.</para>
		/// </remarks>
		internal void MakeObjectCullable(
			ObjectX objectToMakeCullable)
		{
			// The caller must keep IsCullable in step, because Add, Remove and Rename choose the
			// list from that flag.
			_nonCullableObjectList.Remove(objectToMakeCullable.Name);
			_octree.AddObject(objectToMakeCullable);
		}

		/// <summary>
		/// Makes an object non-cullable.
		/// </summary>
		/// <param name="objectToMakeNonCullable">Object to make non-cullable.</param>
		/// <remarks>
		/// <para>Calling this causes the object to be removed from the octree and moved
		/// to a flat list of objects that will be drawn regardless of whether or not
		/// they are visible to the camera, but will not be culled.</para>
		/// </remarks>
		internal void MakeObjectNonCullable(
			ObjectX objectToMakeNonCullable)
		{
			_octree.RemoveObject(objectToMakeNonCullable);
			// The name must not already be in the flat list, or Add throws.
			_nonCullableObjectList.Add(objectToMakeNonCullable.Name, objectToMakeNonCullable);
		}
	}
}
