/*
 * Extends the static model with skeletal animation. LoadContent builds per-instance bone poses,
 * the animation list and absolute bone transforms from the loaded model, then reads per-mesh skin
 * info from the model's tag and sizes a matrix palette for each skinned mesh. Each Update copies
 * the current absolute bone transforms, fills every palette with inverse bind pose × bone × world,
 * advances a looping animation controller, and places attached objects on their bones. The
 * overridden effect setup hands either the palette or the mesh's bone transform to the base Draw.
 * LoadContent must precede Update, and Update must precede Draw for the palettes to be current.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using PrineTia.Framework.Components;
using PrineTia.Framework.Design;
using Xclna.Xna.Animation;

namespace PrineTia.Framework.Graphics
{
	/// <summary>
	/// Represents a 3D animation model which is rendered in real-time based upon
	/// transformations.
	/// </summary>
	[Processor("SkinnedModelProcessor")]
	[XmlSerializable]
	[DisplayName("Skinned Model")]
	public class SkinnedModel : ModelX
	{
		/// <summary>
		/// Per-bone pose objects; setting CurrentAnimationName assigns the controller to every one
		/// of them.
		/// </summary>
		private BonePoseCollection _bonePoses;
		private AnimationInfoCollection _animations;

		/// <summary>
		/// Absolute transform of every bone, indexed by bone index. It is filled with the load-time
		/// transforms and refreshed at the start of each Update.
		/// </summary>
		private Matrix[] _pose;
		/// <summary>
		/// One skin info collection per mesh, indexed like the model's meshes; each entry maps a
		/// bone to a palette slot and carries that bone's inverse bind pose.
		/// </summary>
		private SkinInfoCollection[] _skinInfo;
		/// <summary>
		/// One palette per mesh, null for meshes without bone weights; that null is what selects
		/// the unskinned path in effect and technique setup.
		/// </summary>
		private Matrix[][] _palette;

		/// <summary>
		/// Objects placed on bones during Update. The copy constructor does not carry them over, so
		/// each instance starts with an empty list.
		/// </summary>
		private List<IAttachable> _attachedObjects = new List<IAttachable>();
		/// <summary>
		/// Null while no animation is playing.
		/// </summary>
		private SimpleAnimationController _animationController;

		/// <summary>
		/// A static scratch matrix, so a single value is shared by every instance; it is only used
		/// to pass the inverse bind pose by reference into Matrix.Multiply.
		/// </summary>
		private static Matrix _skinTransform;

		#region Model Properties
		/// <summary>
		/// A collection of the animations available in the model.
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		public AnimationInfoCollection Animations
		{
			get { return _animations; }
		}

		/// <summary>
		/// The set of bone transforms which define the relative transformation of bones
		/// to their parent bones.
		/// </summary>
		/// <remarks>
		/// This collection is instanced - two models can have different absolute bone transforms.
		/// </remarks>
		[XmlIgnore]
		[Browsable(false)]
		public BonePoseCollection BonePoses
		{
			get { return _bonePoses; }
		}

		/// <summary>
		/// A list of objects which are attached to the bones in the model.
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		public List<IAttachable> AttachedObjects
		{
			get { return _attachedObjects; }
		}

		/// <summary>
		/// Gets or sets the current animation which is controlling the bones' positions
		/// in the model.
		/// </summary>
		[DisplayName("Current Animation")]
		[TypeConverter(typeof (AnimationNameConverter))]
		[XmlIgnore]
		[Category("Skinned Model")]
		[Description("Animation currently controlling the bones in the model.")]
		public string CurrentAnimationName
		{
			get
			{
				if (_animationController == null)
					return null;

				// Reports the playing animation's own name rather than the string it was set with.
				return _animationController.Animation.Name;
			}

			// Null or empty stops animation. Any other name starts a fresh controller at time
			// zero, even for the animation already playing. Requires LoadContent to have filled
			// the bone poses and animations.
			set
			{
				// They specified null
				if (string.IsNullOrEmpty(value))
					_animationController = null;
					// They specified an animation name
				else
					_animationController = new
					                       	SimpleAnimationController(_animations[value]);

				// Add the animation controller to the bone poses
				foreach (BonePose bonePose in _bonePoses)
				{
					// Every bone gets the same controller, including bones the animation has no
					// track for, and any blend controller is cleared.
					bonePose.CurrentController = _animationController;
					bonePose.CurrentBlendController = null;
				}
			}
		}
		#endregion

		/// <summary>
		/// Creates a new skinned model.
		/// This must be initialized before it can be properly constructed.
		/// </summary>
		public SkinnedModel()
		{
		}

		/// <summary>
		/// Creates a new skinned model by reading it from the specified content manager
		/// content.
		/// </summary>
		/// <param name="modelName">The name of the model to create, as it appears in
		/// the content project or processor input.</param>
		public SkinnedModel(string modelName)
			: base(modelName)
		{
		}

		/// <summary>
		/// Creates a new skinned model from an existing skinned model.
		/// </summary>
		/// <param name="skinnedModel">The skinned model to create the new skinned model from.</param>
		public SkinnedModel(SkinnedModel skinnedModel)
			: base(skinnedModel)
		{
			// Bone poses, the pose array, palettes and controller are created per instance, so
			// each copy poses and animates independently; animations and skin info are shared.
			_bonePoses = skinnedModel._bonePoses == null ? null : BonePoseCollection.FromModelBoneCollection(skinnedModel.Model.Bones);
			_animations = skinnedModel._animations;
			_pose = skinnedModel._pose == null ? null : (Matrix[]) skinnedModel._pose.Clone();
			_skinInfo = skinnedModel._skinInfo;
			_palette = skinnedModel._palette == null ? null : new Matrix[skinnedModel._palette.Length][];
			if (_palette != null)
				for (int i = 0; i < _palette.Length; i++)
					if (skinnedModel._palette[i] != null)
						_palette[i] = (Matrix[]) skinnedModel._palette[i].Clone();
			if (_bonePoses != null)
				CurrentAnimationName = skinnedModel.CurrentAnimationName;
		}

		#region Animation Controller
		/// <summary>
		/// A simple animation controller that plays an animation from the first keyframe until
		/// the last keyframe.
		/// </summary>
		private class SimpleAnimationController : IAnimationController
		{
			private AnimationInfo _animation;
			/// <summary>
			/// Ticks since the animation started, kept within the animation's duration by Update.
			/// </summary>
			private long _elapsedTime = 0;

			/// <summary>
			/// Gets the animation that this controller plays.
			/// </summary>
			public AnimationInfo Animation
			{
				get { return _animation; }
			}

			/// <summary>
			/// Creates a new controller for the specified animation.
			/// </summary>
			/// <param name="sourceAnimation">The animation that will be played by the controller.</param>
			public SimpleAnimationController(AnimationInfo sourceAnimation)
			{
				_animation = sourceAnimation;
			}

			/// <summary>
			/// Updates the current time of the animation based on the elapsed frame time.
			/// </summary>
			/// <param name="gameTime">The timing stats for the game.</param>
			public void Update(GameTime gameTime)
			{
				// Wraps once the time passes Duration. With Duration 1000 ticks, an elapsed time
				// of 1000 stays, 1005 becomes 1005 % 1001 = 4, and 2500 becomes 498, so the last
				// tick of the clip is still played.
				_elapsedTime += gameTime.ElapsedGameTime.Ticks;

				// Wrap the time back into the length of the animation, so it loops
				if (_elapsedTime > _animation.Duration)
					_elapsedTime %= _animation.Duration + 1;
			}

			/// <summary>
			/// Fires when the animation tracks in the controller change.
			/// </summary>
			public event EventHandler AnimationTracksChanged;

			/// <summary>
			/// Determines if the controller affects the position of the specified bone.
			/// This is true when the animation has a track for the bone.
			/// </summary>
			/// <param name="pose">The pose which the controller is being queried about.</param>
			/// <returns>True if the animation affects the bone, false otherwise.</returns>
			public bool ContainsAnimationTrack(BonePose pose)
			{
				// Looks the bone up by name, so bone names must match the animation's channel
				// names.
				return _animation.AffectsBone(pose.Name);
			}

			/// <summary>
			/// Gets the transform which the specified pose should be transformed by.
			/// This transform is in bone space.
			/// </summary>
			/// <param name="pose">The pose whose transform will be returned.</param>
			/// <returns>The transform of the keyframe at the current time.</returns>
			public Matrix GetCurrentBoneTransform(BonePose pose)
			{
				// Get the channels in the animation info
				AnimationChannelCollection animationChannels = _animation.AnimationChannels;

				// Get the keyframe that matches the name
				BoneKeyframeCollection boneKeyframes = animationChannels[pose.Name];

				// Get the index of the keyframe at the time
				int index = boneKeyframes.GetIndexByTime(_elapsedTime);

				// Return the transformation at the keyframe
				return boneKeyframes[index].Transform;
			}
		}
		#endregion

		#region Model Content Construction
		/// <summary>
		/// Loads the object's content from the content manager.
		/// </summary>
		/// <param name="device">The graphics device that the object will be rendered on.</param>
		/// <param name="content">The content manager to load the content from.</param>
		public override void LoadContent(GraphicsDevice device, ContentManager content)
		{
			// The base call loads the model and mesh list first; Model.Bones and Model.Meshes
			// below depend on it.
			base.LoadContent(device, content);

			// Every failure below, including a missing tag or a missing SkinInfo entry, is
			// rethrown with the model's name and the original as the inner exception.
			try
			{
				// Create bone poses
				_bonePoses = BonePoseCollection.FromModelBoneCollection(Model.Bones);

				// Copy animation
				_animations = AnimationInfoCollection.FromModel(Model);

				// Create poses
				_pose = new Matrix[Model.Bones.Count];
				// Starts the pose at the model's own absolute transforms, so GetAbsoluteTransform
				// returns usable values before the first Update. The tag must be a string-keyed
				// dictionary with a SkinInfoCollection array under SkinInfo. Each skinned mesh's
				// palette is sized to its skin info count, and if there are fewer skin infos than
				// meshes the remaining palette entries stay null.
				Model.CopyAbsoluteBoneTransformsTo(_pose);

				#region Processor Tag Data
				// The metadata should be a Dictionary<string, object>
				var modelProcessorTagData = Model.Tag as Dictionary<string, object>;

				// If it is null
				if (modelProcessorTagData == null)
					throw new Exception("Model was not processed with SkinnedModelProcessor.");

				// Get the skin info out of the tag
				_skinInfo = modelProcessorTagData["SkinInfo"] as SkinInfoCollection[];

				// If the skin info is null
				if (_skinInfo == null)
					throw new Exception("Model processor must pass skinning info through the tag.");
				#endregion

				// Create a palette array for each mesh
				_palette = new Matrix[Model.Meshes.Count][];

				// Go through each skin info
				for (int i = 0; i < _skinInfo.Length; i++)
				{
					// If this mesh has bone weights and indices
					if (Util.IsSkinned(Model.Meshes[i]))
					{
						// Create a palette jsut big enough
						_palette[i] = new Matrix[_skinInfo[i].Count];
					}
					else
						_palette[i] = null;
				}
			}
			catch (Exception e)
			{
				throw new Exception("The skinned model named " + ContentName + " could not be loaded.", e);
			}
		}
		#endregion

		#region Updating
		/// <summary>
		/// Updates the model.
		/// </summary>
		/// <param name="gameTime">Timing information about the current game.</param>
		/// <param name="device">The graphics device that the object will be rendered on.</param>
		/// <remarks>
		/// This performs the following things: calculates the absolute bone positions,
		/// calculates the skin transforms, applies the skin transforms to the world
		/// transform, advances the current animation, and calculates the attached objects'
		/// combined transforms.
		/// </remarks>
		public override void Update(GameTime gameTime, GraphicsDevice device)
		{
			// The pose is copied before the palettes, so they use this frame's bone transforms,
			// while the controller advances afterwards. Each palette slot is InverseBindPose ×
			// bone absolute × world: with row vectors, a skinned vertex is first moved out of bind
			// space, then posed by its bone, then placed in the world. Attached objects get
			// LocalTransform × the inverse of the first mesh's parent-bone transform × their
			// bone's absolute transform × world. Model.Meshes[0] must exist, and every attached
			// bone index must fall within the pose array.
			base.Update(gameTime, device);

			// Update absolute transforms
			_bonePoses.CopyAbsoluteTransformsTo(_pose);

			// Update each mesh's palette
			for (int meshIndex = 0; meshIndex < _skinInfo.Length; meshIndex++)
			{
				// If this mesh uses transfomrations
				if (_palette[meshIndex] != null)
				{
					// Get the skin info for this mesh
					SkinInfoCollection skinInfos = _skinInfo[meshIndex];

					// Go through each skin info, converting it to a transform and
					// applying it to the palette
					foreach (SkinInfo skinInfo in skinInfos)
					{
						// Get the skin transform
						_skinTransform = skinInfo.InverseBindPoseTransform;

						// Multiply the current transform
						Matrix.Multiply(ref _skinTransform, ref _pose[skinInfo.BoneIndex], out _palette[meshIndex][skinInfo.PaletteIndex]);

						// Multiply the current world transform
						_palette[meshIndex][skinInfo.PaletteIndex] *= Transformation;
					}
				}
			}

			// If there is a simple animation controller
			if (_animationController != null)
				_animationController.Update(gameTime);

			// Go through each attached object
			foreach (IAttachable attachable in _attachedObjects)
			{
				// Since the model is at the origin on the first frame, we have to set the proper, absolute combined
				// transform ourselves
				attachable.CombinedTransform = attachable.LocalTransform * Matrix.Invert(_pose[Model.Meshes[0].ParentBone.Index]) *
				                               _pose[attachable.AttachedBone.Index] * Transformation;
			}
		}
		#endregion

		#region Skinned Model Rendering
		/// <summary>
		/// Sets the parameters which are included in the effect for a specific mesh
		/// and part.
		/// </summary>
		/// <param name="effect">The effect which needs to have its parameters set.
		/// If null, it is assumed that it is being setup for the forward shader.</param>
		/// <param name="meshIndex">The index of the model mesh in the model.</param>
		/// <param name="mesh">The model mesh being drawn.</param>
		/// <remarks>
		/// <para>
		/// If the <paramref name="effect" /> is for a forward rendering pass, the technique
		/// is not set - that is done through <see cref="SetTechnique" />.
		/// </para>
		/// </remarks>
		protected override void SetEffectParameters(Effect effect, int meshIndex, ModelMesh mesh)
		{
			// If the mesh is skinned
			if (_palette[meshIndex] != null)
			{
				// If a custom effect is not being used
				if (effect == null)
				{
					// Both the world matrix and the palette go to the shared effect manager; the
					// palette entries already include the world transform from Update.
					EffectManager.World = Transformation;
					EffectManager.SkinTransforms = _palette[meshIndex];
				}

				else
				{
					// For skinned meshes, custom effects must declare both world and
					// skinTransforms parameters.
					effect.Parameters["world"].SetValue(Transformation);
					effect.Parameters["skinTransforms"].SetValue(_palette[meshIndex]);
				}
			}
				// If the mesh is not skinned
			else
			{
				// If a custom effect is not being used
				if (effect == null)
					EffectManager.World = _pose[mesh.ParentBone.Index] * Transformation;
				else
					effect.Parameters["world"].SetValue(_pose[mesh.ParentBone.Index] * Transformation);
			}
		}

		/// <summary>
		/// Sets the technique which is included in the effect for the current mesh
		/// and part.
		/// </summary>
		/// <param name="effect">The effect which needs to have its technique set.</param>
		/// <param name="meshIndex">The index of the model mesh in the model.</param>
		/// <param name="mesh">The model mesh being drawn.</param>
		/// <remarks>
		/// If the technique is set for a custom effect, the effect's techniques must match those
		/// chosen by <see cref="ObjectX" />.  To avoid this problem, simply override this method.
		/// </remarks>
		protected override void SetTechnique(Effect effect, int meshIndex, ModelMesh mesh)
		{
			// Skinned models must use the skinned model technique
			if (_palette[meshIndex] != null)
				effect.CurrentTechnique = effect.Techniques["SkinnedModel"];

				// Non-skinned models do it as usually
			else
				effect.CurrentTechnique = effect.Techniques["Model"];
		}
		#endregion
		#region Miscellaneous

		/// <summary>
		/// Copoies the absolute bone transforms of the bone poses in the <see cref="BonePoses" />
		/// collection into the specified array.
		/// </summary>
		/// <param name="transforms">The array to copy the absolute bone transforms into.</param>
		public void CopyAbsoluteTransformsTo(Matrix[] transforms)
		{
			// The target array must hold at least one matrix per bone, or Array.CopyTo throws.
			_pose.CopyTo(transforms, 0);
		}

		/// <summary>
		/// Gets the absolute transform of the specified bone.
		/// </summary>
		/// <returns>The transformation of the bone, with the default being the root transformation
		/// (usually identity).</returns>
		public Matrix GetAbsoluteTransform(int boneIndex)
		{
			// boneIndex must be a valid bone index; the value reflects the last Update or, before
			// any Update, the load-time transforms.
			return _pose[boneIndex];
		}

		/// <summary>
		/// Retrieves the skin info associated with the specified mesh in this model.
		/// </summary>
		/// <param name="index">The index of the mesh in the model.</param>
		/// <returns>The skin info for the mesh.</returns>
		public SkinInfoCollection GetMeshSkinInfo(int index)
		{
			// index follows the model's mesh order.
			return _skinInfo[index];
		}
		#endregion
	}
}
