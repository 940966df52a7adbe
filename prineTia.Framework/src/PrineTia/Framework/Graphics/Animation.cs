/*
 * Drives named properties of a TObjectType instance from keyframes, setting them by reflection on
 * each Apply call. StartAnimatingProperty registers a property, files it in one of four
 * dictionaries by its type (bool, float, Vector3 or Color) and gives it an empty tree;
 * AddKeyFrame, RemoveKeyFrame and EditKeyFrame then change that tree. Play arms the animation, and
 * the next Apply records that frame's game time as the start. Each later Apply finds the keyframes
 * around the elapsed time and writes a blended value, or a held value for bool. Past the duration,
 * Apply wraps when looping and stops otherwise.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace PrineTia.Framework.Graphics
{
    public class Animation<TObjectType>
    {
        /// <summary>
        /// Chooses how neighbouring keyframes are blended: Linear uses Lerp and Cubic uses
        /// SmoothStep, both on the same 0-to-1 scale.
        /// </summary>
        public enum InterpolationTypes
        {
            Linear,
            Cubic,
        }

        /// <summary>
        /// Keyframe trees keyed by property name, one dictionary per supported type; a property
        /// sits only in the dictionary for its declared type, which is how Apply and the editing
        /// methods find it.
        /// </summary>
        private Dictionary<string, BalancedBinaryTree<Keyframe<bool>>> _boolKeyFrames;
        private Dictionary<string, BalancedBinaryTree<Keyframe<float>>> _floatKeyFrames;
        private Dictionary<string, BalancedBinaryTree<Keyframe<Vector3>>> _vectorKeyFrames;
        private Dictionary<string, BalancedBinaryTree<Keyframe<Color>>> _colorKeyFrames;
        /// <summary>
        /// Set by Play and cleared by the next Apply, which uses it to take the start time from
        /// that frame's GameTime, since Play has no clock of its own.
        /// </summary>
        private bool _startPlaying;
        private bool _isPlaying;
        private bool _isLooping;
        /// <summary>
        /// Game time at which the current pass began; each loop moves it forward by one duration,
        /// so elapsed time is measured from the current pass.
        /// </summary>
        private TimeSpan _startTime;
        private TimeSpan _duration;

        private InterpolationTypes _interpolationType;
        
        public bool IsPlaying
        {
            get { return _isPlaying; }
        }

        public TimeSpan Duration
        {
            get { return _duration; }
        }

        public InterpolationTypes InterpolationType
        {
            get { return _interpolationType; }
            set { _interpolationType = value; }
        }

        public Animation(TimeSpan duration)
        {
            _boolKeyFrames = new Dictionary<string, BalancedBinaryTree<Keyframe<bool>>>();
            _floatKeyFrames = new Dictionary<string, BalancedBinaryTree<Keyframe<float>>>();
            _vectorKeyFrames = new Dictionary<string, BalancedBinaryTree<Keyframe<Vector3>>>();
            _colorKeyFrames = new Dictionary<string, BalancedBinaryTree<Keyframe<Color>>>();
            _startPlaying = false;
            _isPlaying = false;
            _isLooping = false;
            _startTime = TimeSpan.Zero;
            _duration = duration;
            // New animations blend with SmoothStep unless InterpolationType is changed.
            _interpolationType = InterpolationTypes.Cubic;
        }

        /// <summary>
        /// Meant to be called every frame with the object to animate, and does nothing until Play.
        /// Values are written through reflection by property name, so each key must still name a
        /// writable property of TObjectType, as StartAnimatingProperty checked.
        /// </summary>
        public void Apply(TObjectType obj, GameTime gameTime)
        {
            if (!_isPlaying)
                return;

            if (_startPlaying)
            {
                _startTime = gameTime.TotalGameTime;
                _startPlaying = false;
            }

            // Elapsed time in the current pass, measured from the recorded start.
            TimeSpan time = gameTime.TotalGameTime - _startTime;

            // On looping, only one duration is subtracted and the start is advanced by one duration,
            // so the overrun carries into the next loop. For example, with a duration of 2 s and an
            // elapsed time of 2.1 s, the animation plays at 0.1 s. Any overrun beyond one extra
            // duration is not wrapped again.
            if (time > _duration)
            {
                if (_isLooping)
                {
                    time = time - _duration;
                    _startTime = _startTime + _duration;
                }
                else
                {
                    // Without looping, playback stops as soon as the elapsed time exceeds the
                    // duration and this call writes nothing, so the object keeps the values from
                    // the previous frame.
                    Stop();
                    return;
                }
            }

            Keyframe<bool> previousBool;
            Keyframe<bool> nextBool;

            foreach (var bk in _boolKeyFrames)
            {
                // Probe keyframe that carries only the current time and is used to look up the
                // neighbouring keyframes; its value is never read.
                var timeKeyFrame = new Keyframe<bool>(time, false);

                bk.Value.GetNeighbors(timeKeyFrame, out previousBool, out nextBool);

                // Bool properties are never blended: the earlier neighbour's value is held, and
                // nothing is written while no earlier keyframe is found.
                if (previousBool != null)
                {
                    typeof(TObjectType).GetProperty(bk.Key).SetValue(obj, previousBool.Value, null);
                }
            }

            Keyframe<float> previousFloat;
            Keyframe<float> nextFloat;
            float floatScale;

            foreach (var fk in _floatKeyFrames)
            {
                var timeKeyFrame = new Keyframe<float>(time, 0.0f);

                fk.Value.GetNeighbors(timeKeyFrame, out previousFloat, out nextFloat);

                if (previousFloat != null && nextFloat != null)
                {
                    // When both neighbours compare equal, the scale is set to 0 instead of
                    // dividing by the gap between their times.
                    if (previousFloat.CompareTo(nextFloat) == 0)
                    {
                        floatScale = 0.0f;
                    }
                    else
                    {
                        // The scale is the fraction of the gap between the two neighbours already
                        // passed. For example, keyframes at 1 s (value 0) and 3 s (value 10) with
                        // a time of 1.5 s give 500 / 2000 = 0.25; Linear then writes 2.5 and Cubic
                        // (SmoothStep) writes 1.5625.
                        TimeSpan adjustedTime = time - previousFloat.Time;
                        floatScale = (float)adjustedTime.TotalMilliseconds / (float)(nextFloat.Time - previousFloat.Time).TotalMilliseconds;
                    }

                    switch (_interpolationType)
                    {
                        case InterpolationTypes.Linear:
                            typeof(TObjectType).GetProperty(fk.Key).SetValue(obj, MathHelper.Lerp(previousFloat.Value, nextFloat.Value, floatScale), null);
                            break;
                        case InterpolationTypes.Cubic:
                            typeof(TObjectType).GetProperty(fk.Key).SetValue(obj, MathHelper.SmoothStep(previousFloat.Value, nextFloat.Value, floatScale), null);
                            break;
                    }
                }
                else if (previousFloat != null)
                {
                    // When only one neighbour is found, its value is written unchanged rather than
                    // blended.
                    typeof(TObjectType).GetProperty(fk.Key).SetValue(obj, previousFloat.Value, null);
                }
                else if (nextFloat != null)
                {
                    typeof(TObjectType).GetProperty(fk.Key).SetValue(obj, nextFloat.Value, null);
                }
            }

            Keyframe<Vector3> previousVector;
            Keyframe<Vector3> nextVector;
            float vectorScale;

            foreach (var vk in _vectorKeyFrames)
            {
                var timeKeyFrame = new Keyframe<Vector3>(time, Vector3.Zero);

                vk.Value.GetNeighbors(timeKeyFrame, out previousVector, out nextVector);

                if (previousVector != null && nextVector != null)
                {
                    if (previousVector.CompareTo(nextVector) == 0)
                    {
                        vectorScale = 0.0f;
                    }
                    else
                    {
                        // Same scale as for floats; Vector3.Lerp and Vector3.SmoothStep then blend
                        // each component with it.
                        TimeSpan adjustedTime = time - previousVector.Time;
                        vectorScale = (float)adjustedTime.TotalMilliseconds / (float)(nextVector.Time - previousVector.Time).TotalMilliseconds;
                    }

                    switch (_interpolationType)
                    {
                        case InterpolationTypes.Linear:
                            typeof(TObjectType).GetProperty(vk.Key).SetValue(obj, Vector3.Lerp(previousVector.Value, nextVector.Value, vectorScale), null);
                            break;
                        case InterpolationTypes.Cubic:
                            typeof(TObjectType).GetProperty(vk.Key).SetValue(obj, Vector3.SmoothStep(previousVector.Value, nextVector.Value, vectorScale), null);
                            break;
                    }
                }
                else if (previousVector != null)
                {
                    typeof(TObjectType).GetProperty(vk.Key).SetValue(obj, previousVector.Value, null);
                }
                else if (nextVector != null)
                {
                    typeof(TObjectType).GetProperty(vk.Key).SetValue(obj, nextVector.Value, null);
                }
            }

            Keyframe<Color> previousColor;
            Keyframe<Color> nextColor;
            float colorScale;

            foreach (var ck in _colorKeyFrames)
            {
                var timeKeyFrame = new Keyframe<Color>(time, default(Color));

                ck.Value.GetNeighbors(timeKeyFrame, out previousColor, out nextColor);

                if (previousColor != null && nextColor != null)
                {
                    if (previousColor.CompareTo(nextColor) == 0)
                    {
                        colorScale = 0.0f;
                    }
                    else
                    {
                        // Colours are blended as Vector4 components and rebuilt into a Color,
                        // using the same scale and equal-neighbour rule as floats.
                        TimeSpan adjustedTime = time - previousColor.Time;
                        colorScale = (float)adjustedTime.TotalMilliseconds / (float)(nextColor.Time - previousColor.Time).TotalMilliseconds;
                    }

                    switch (_interpolationType)
                    {
                        case InterpolationTypes.Linear:
                            typeof(TObjectType).GetProperty(ck.Key).SetValue(obj, new Color(Vector4.Lerp(previousColor.Value.ToVector4(), nextColor.Value.ToVector4(), colorScale)), null);
                            break;
                        case InterpolationTypes.Cubic:
                            typeof(TObjectType).GetProperty(ck.Key).SetValue(obj, new Color(Vector4.SmoothStep(previousColor.Value.ToVector4(), nextColor.Value.ToVector4(), colorScale)), null);
                            break;
                    }
                }
                else if (previousColor != null)
                {
                    typeof(TObjectType).GetProperty(ck.Key).SetValue(obj, previousColor.Value, null);
                }
                else if (nextColor != null)
                {
                    typeof(TObjectType).GetProperty(ck.Key).SetValue(obj, nextColor.Value, null);
                }
            }
        }

        /// <summary>
        /// Arms playback and replaces the looping flag; the start time is taken on the next Apply,
        /// so calling Play again restarts from time zero.
        /// </summary>
        public void Play(bool loopAnimation)
        {
            _isPlaying = true;
            _isLooping = loopAnimation;
            _startPlaying = true;
        }

        /// <summary>
        /// Only halts updates; the start time is kept, and the next Play resets it.
        /// </summary>
        public void Stop()
        {
            _isPlaying = false;
        }

        /// <summary>
        /// Registers a property for animation. It must exist on TObjectType, be writable, and be
        /// bool, float, Vector3 or Color, or an ArgumentException is thrown. Calling it again for
        /// the same property replaces its tree with an empty one, which discards its keyframes.
        /// </summary>
        public void StartAnimatingProperty(string property)
        {
            var propType = typeof(TObjectType).GetProperty(property);

            if (propType == null)
                throw new ArgumentException(property + " is not a member of " + typeof(TObjectType).FullName + ".", "property");

            if (!propType.CanWrite)
                throw new ArgumentException(property + " cannot be set.", "property");

            if (propType.PropertyType == typeof(bool))
            {
                _boolKeyFrames[property] = new BalancedBinaryTree<Keyframe<bool>>();
            }
            else if (propType.PropertyType == typeof(float))
            {
                _floatKeyFrames[property] = new BalancedBinaryTree<Keyframe<float>>();
            }
            else if (propType.PropertyType == typeof(Vector3))
            {
                _vectorKeyFrames[property] = new BalancedBinaryTree<Keyframe<Vector3>>();
            }
            else if (propType.PropertyType == typeof(Color))
            {
                _colorKeyFrames[property] = new BalancedBinaryTree<Keyframe<Color>>();
            }
            else
            {
                throw new ArgumentException("The type of property is not supported.", "property");
            }
        }

        /// <summary>
        /// Unsupported types are ignored here. A property name that is not found throws an
        /// ArgumentException.
        /// </summary>
        public void StopAnimatingProperty(string property)
        {
            var propType = typeof(TObjectType).GetProperty(property);

            if (propType == null)
                throw new ArgumentException(property + " is not a member of " + typeof(TObjectType).FullName + ".", "property");

            // Removing a name that was never registered has no effect, since Dictionary.Remove
            // just returns false.
            if (propType.PropertyType == typeof(bool))
            {
                _boolKeyFrames.Remove(property);
            }
            else if (propType.PropertyType == typeof(float))
            {
                _floatKeyFrames.Remove(property);
            }
            else if (propType.PropertyType == typeof(Vector3))
            {
                _vectorKeyFrames.Remove(property);
            }
            else if (propType.PropertyType == typeof(Color))
            {
                _colorKeyFrames.Remove(property);
            }
        }

        /// <summary>
        /// Needs StartAnimatingProperty first: a missing tree shows up as KeyNotFoundException from
        /// the dictionary indexer and is rethrown as ArgumentException. TDataType must equal the
        /// property's declared type. A time equal to the duration is accepted, and a later time is
        /// rejected.
        /// </summary>
        public void AddKeyFrame<TDataType>(string property, Keyframe<TDataType> keyFrame)
        {
            var propType = typeof(TObjectType).GetProperty(property);

            if (propType == null)
                throw new ArgumentException(property + " is not a member of " + typeof(TObjectType).FullName + ".", "property");

            if (propType.PropertyType != typeof(TDataType))
                throw new ArgumentException("The type of " + property + " does not match that of the key frame.", "property");

            if (keyFrame.Time > _duration)
                throw new ArgumentException("The time of a key frame must be less than or equal to the duration of the animation.", "keyFrame");

            try
            {
                // Because TDataType was just matched, each as-cast below yields the same keyframe
                // rather than null.
                if (typeof(TDataType) == typeof(bool))
                {
                    _boolKeyFrames[property].Add(keyFrame as Keyframe<bool>);
                }
                else if (typeof(TDataType) == typeof(float))
                {
                    _floatKeyFrames[property].Add(keyFrame as Keyframe<float>);
                }
                else if (typeof(TDataType) == typeof(Vector3))
                {
                    _vectorKeyFrames[property].Add(keyFrame as Keyframe<Vector3>);
                }
                else if (typeof(TDataType) == typeof(Color))
                {
                    _colorKeyFrames[property].Add(keyFrame as Keyframe<Color>);
                }
                else
                {
                    // Thrown for any other TDataType; the catch below handles only
                    // KeyNotFoundException, so this exception reaches the caller as is.
                    throw new ArgumentException("The type of property is not supported.", "property");
                }
            }
            catch (KeyNotFoundException)
            {
                throw new ArgumentException("Animation on property " + property + " has not been started.");
            }
        }

        /// <summary>
        /// Looks up the entry with a probe built from the time and a dummy value, so it removes
        /// whatever entry the tree treats as equal to that probe. Unlike AddKeyFrame, the property
        /// name is not checked against TObjectType; an unregistered name gives ArgumentException.
        /// </summary>
        public void RemoveKeyFrame<TDataType>(string property, TimeSpan time)
        {
            try
            {
                if (typeof(TDataType) == typeof(bool))
                {
                    _boolKeyFrames[property].Remove(new Keyframe<bool>(time, false));
                }
                else if (typeof(TDataType) == typeof(float))
                {
                    _floatKeyFrames[property].Remove(new Keyframe<float>(time, 0.0f));
                }
                else if (typeof(TDataType) == typeof(Vector3))
                {
                    _vectorKeyFrames[property].Remove(new Keyframe<Vector3>(time, Vector3.Zero));
                }
                else if (typeof(TDataType) == typeof(Color))
                {
                    _colorKeyFrames[property].Remove(new Keyframe<Color>(time, default(Color)));
                }
                else
                {
                    throw new ArgumentException("The type of property is not supported.", "property");
                }
            }
            catch (KeyNotFoundException)
            {
                throw new ArgumentException("Animation on property " + property + " has not been started.");
            }
        }

        /// <summary>
        /// Removes the entry the tree treats as equal to the given keyframe, then adds the given
        /// one. Unlike AddKeyFrame, the property's type and the keyframe's time against the
        /// duration are not checked; an unregistered name gives ArgumentException.
        /// </summary>
        public void EditKeyFrame<TDataType>(string property, Keyframe<TDataType> keyFrame)
        {
            try
            {
                if (typeof(TDataType) == typeof(bool))
                {
                    _boolKeyFrames[property].Remove(keyFrame as Keyframe<bool>);
                    _boolKeyFrames[property].Add(keyFrame as Keyframe<bool>);
                }
                else if (typeof(TDataType) == typeof(float))
                {
                    _floatKeyFrames[property].Remove(keyFrame as Keyframe<float>);
                    _floatKeyFrames[property].Add(keyFrame as Keyframe<float>);
                }
                else if (typeof(TDataType) == typeof(Vector3))
                {
                    _vectorKeyFrames[property].Remove(keyFrame as Keyframe<Vector3>);
                    _vectorKeyFrames[property].Add(keyFrame as Keyframe<Vector3>);
                }
                else if (typeof(TDataType) == typeof(Color))
                {
                    _colorKeyFrames[property].Remove(keyFrame as Keyframe<Color>);
                    _colorKeyFrames[property].Add(keyFrame as Keyframe<Color>);
                }
                else
                {
                    throw new ArgumentException("The type of property is not supported.", "property");
                }
            }
            catch (KeyNotFoundException)
            {
                throw new ArgumentException("Animation on property " + property + " has not been started.");
            }
        }
    }
}
