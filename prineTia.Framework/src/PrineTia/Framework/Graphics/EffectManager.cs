/*
 * Loads shader effects through a content manager and caches them by name, picking the Low or High
 * variant of each by the current detail level. One cached effect serves as the base effect: every
 * static property and light method reads or writes named parameters on it, so LoadContent or
 * GetEffect must have set it before any of them run. GetEffect hands callers clones, while the
 * originals stay cached until UnloadContent disposes them. Lights fill the base effect's light
 * array from slot zero up to a limit set by the detail level, and ClearLights starts each pass
 * again; at Low, shadow parameters are never touched.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
#endregion

namespace PrineTia.Framework.Graphics
{
    /// <summary>
    /// Static class containing functionality to manage effects.
    /// </summary>
    public static class EffectManager
    {
        /// <summary>
        /// Enumeration defining the detail level used for effects.
        /// </summary>
        public enum DetailLevels
        {
            /// <summary>
            /// Minimal hardware support.
            /// </summary>
            Low,

            /// <summary>
            /// Mid/high-level shader support.
            /// </summary>
            High
        }

        // Stores references to all effects loaded by the program.
        private static Dictionary<string, Effect> _effectDictionary = new Dictionary<string, Effect>();

        // Stores the detail level of the effects.
        private static DetailLevels _detailLevel = DetailLevels.High;

        // Stores the base effect of the program.
        private static Effect _baseEffect = null;

        // Stores the number of lights currently active.
        private static int _numLights = 0;

        // Stores the maximum number of lights.
        private static int _maxLights = 8;

        /// <summary>
        /// Gets or sets the detail level.
        /// </summary>
        /// <value>The detail level.</value>
        public static DetailLevels DetailLevel
        {
            get { return _detailLevel; }
            set
            {
                _detailLevel = value;
                // Changing the level sets the light limit (2 at Low, 8 at High) and the suffix
                // GetFullName adds to later loads; effects already cached are not reloaded, and
                // the current light count is left as it is.
                switch (_detailLevel)
                {
                    case DetailLevels.Low:
                        _maxLights = 2;
                        break;
                    case DetailLevels.High:
                        _maxLights = 8;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Gets or sets the world.
        /// </summary>
        /// <value>The world.</value>
        public static Matrix World
        {
            // Reads the base effect's parameter by name, so this property and the ones below need
            // a base effect to have been loaded.
            get { return _baseEffect.Parameters["world"].GetValueMatrix(); }
            set { _baseEffect.Parameters["world"].SetValue(value); }
        }

        /// <summary>
        /// Gets or sets the view.
        /// </summary>
        /// <value>The view.</value>
        public static Matrix View
        {
            get { return _baseEffect.Parameters["view"].GetValueMatrix(); }
            set { _baseEffect.Parameters["view"].SetValue(value); }
        }

        /// <summary>
        /// Gets or sets the projection.
        /// </summary>
        /// <value>The projection.</value>
        public static Matrix Projection
        {
            get { return _baseEffect.Parameters["projection"].GetValueMatrix(); }
            set { _baseEffect.Parameters["projection"].SetValue(value); }
        }

        /// <summary>
        /// Gets or sets the skin transforms.
        /// </summary>
        /// <value>The skin transforms.</value>
        public static Matrix[] SkinTransforms
        {
            // The getter always reads 59 matrices, while the setter passes on whatever array it is
            // given.
            get { return _baseEffect.Parameters["skinTransforms"].GetValueMatrixArray(59); }
            set { _baseEffect.Parameters["skinTransforms"].SetValue(value); }
        }

        /// <summary>
        /// Gets or sets the position of the camera.
        /// </summary>
        /// <value>The position of the camera.</value>
        public static Vector3 CameraPosition
        {
            get { return _baseEffect.Parameters["cameraPosition"].GetValueVector3(); }
            set { _baseEffect.Parameters["cameraPosition"].SetValue(value); }
        }

        /// <summary>
        /// Gets or sets the color of the ambient light.
        /// </summary>
        /// <value>The color of the ambient light.</value>
        public static Vector4 AmbientLightColor
        {
            get { return _baseEffect.Parameters["ambientLightColor"].GetValueVector4(); }
            set { _baseEffect.Parameters["ambientLightColor"].SetValue(value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is shadow light enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is shadow light enabled; otherwise, <c>false</c>.
        /// </value>
        public static bool IsShadowLightEnabled
        {
            // At Low the parameter is never read and the getter reports false; the setter then
            // does nothing.
            get { return _detailLevel == DetailLevels.High && _baseEffect.Parameters["isShadowLightEnabled"].GetValueBoolean(); }
            set
            {
                if (_detailLevel == DetailLevels.High)
                    _baseEffect.Parameters["isShadowLightEnabled"].SetValue(value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is soft shadow enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is soft shadow enabled; otherwise, <c>false</c>.
        /// </value>
        public static bool IsSoftShadowEnabled
        {
            get { return _detailLevel == DetailLevels.High && _baseEffect.Parameters["isSoftShadowEnabled"].GetValueBoolean(); }
            set
            {
                if (_detailLevel == DetailLevels.High)
                    _baseEffect.Parameters["isSoftShadowEnabled"].SetValue(value);
            }
        }

        /// <summary>
        /// Gets or sets the shadow map.
        /// </summary>
        /// <value>The shadow map.</value>
        public static Texture2D ShadowMap
        {
            // As with the other shadow members, only High touches the effect; at Low the getter
            // returns null and the setter is ignored.
            get { return _detailLevel == DetailLevels.High ? _baseEffect.Parameters["shadowMap"].GetValueTexture2D() : null; }
            set
            {
                if (_detailLevel == DetailLevels.High)
                    _baseEffect.Parameters["shadowMap"].SetValue(value);
            }
        }

        /// <summary>
        /// Gets or sets the shadow bias.
        /// </summary>
        /// <value>The shadow bias.</value>
        public static float ShadowBias
        {
            // At Low the getter returns float.NaN instead of a bias read from the effect.
            get { return _detailLevel == DetailLevels.High ? _baseEffect.Parameters["shadowBias"].GetValueSingle() : float.NaN; }
            set
            {
                if (_detailLevel == DetailLevels.High)
                    _baseEffect.Parameters["shadowBias"].SetValue(value);
            }
        }

        /// <summary>
        /// Gets or sets the texture adjacency.
        /// </summary>
        /// <value>The texture adjacency.</value>
        public static Matrix TextureAdjacency
        {
            // At Low the getter gives Matrix.Identity and the setter is ignored.
            get { return _detailLevel == DetailLevels.High ? _baseEffect.Parameters["textureAdjacency"].GetValueMatrix() : Matrix.Identity; }
            set
            {
                if (_detailLevel == DetailLevels.High)
                    _baseEffect.Parameters["textureAdjacency"].SetValue(value);
            }
        }

        /// <summary>
        /// Gets or sets the light view projection.
        /// </summary>
        /// <value>The light view projection.</value>
        public static Matrix LightViewProjection
        {
            get { return _detailLevel == DetailLevels.High ? _baseEffect.Parameters["lightViewProjection"].GetValueMatrix() : Matrix.Identity; }
            set
            {
                if (_detailLevel == DetailLevels.High)
                    _baseEffect.Parameters["lightViewProjection"].SetValue(value);
            }
        }

        /// <summary>
        /// Gets or sets the number of lights.
        /// </summary>
        /// <value>The number of lights.</value>
        private static int NumLights
        {
            get { return _numLights; }
            set
            {
                // Every change is pushed to the shader's numLights parameter at once, so
                // ClearLights and AssignLight keep it equal to the number of filled slots.
                _numLights = value;
                _baseEffect.Parameters["numLights"].SetValue(_numLights);
            }
        }

        /// <summary>
        /// Loads the content.
        /// </summary>
        /// <param name="content">The content.</param>
        public static void LoadContent(ContentManager content)
        {
            // Starts from an empty cache that will hold only the base effect loaded below.
            _effectDictionary.Clear();

            string effectPath = @"Shaders\Phong";
            try
            {
                // At High this loads Shaders\PhongHigh, but the cache key is the unsuffixed
                // Shaders\Phong, so GetEffect with that name returns a clone of this same effect.
                _baseEffect = content.Load<Effect>(GetFullName(effectPath));
                _baseEffect = _baseEffect.Clone(_baseEffect.GraphicsDevice);
                _effectDictionary.Add(effectPath, _baseEffect);
            }
            catch (Exception e)
            {
                // The content exception is kept as the inner exception, and the message names the
                // suffixed asset that was tried.
                throw new Exception("The effect named " + GetFullName(effectPath) + " could not be loaded.", e);
            }
        }

        /// <summary>
        /// Unloads the content.
        /// </summary>
        public static void UnloadContent()
        {
            // The base effect is among these, so afterwards it reports IsDisposed and the next
            // GetEffect call loads a replacement and makes that the base effect.
            foreach (Effect effect in _effectDictionary.Values)
            {
                if (effect != null)
                    effect.Dispose();
            }
            _effectDictionary.Clear();
        }

        /// <summary>
        /// Gets the effect.
        /// </summary>
        /// <param name="effectName">Name of the effect.</param>
        /// <param name="device">The device.</param>
        /// <param name="content">The content.</param>
        /// <returns>Effect.</returns>
        public static Effect GetEffect(string effectName, GraphicsDevice device, ContentManager content)
        {
            // Check the dictionary for the effect.
            Effect effect;
            // A cached effect that has been disposed counts as missing and is reloaded; the key is
            // the name as given, without the detail suffix.
            if (_effectDictionary.TryGetValue(effectName, out effect) && !effect.IsDisposed)
                return effect.Clone(device);

            // Find the full effect name.
            try
            {
                effect = content.Load<Effect>(GetFullName(effectName)).Clone(device);
            }
            catch (Exception e)
            {
                throw new Exception("The effect named " + GetFullName(effectName) + " could not be loaded.", e);
            }
            // The indexer, unlike Add, overwrites a disposed entry under the same key instead of
            // throwing; if no live base effect exists, this newly loaded effect then becomes it.
            _effectDictionary[effectName] = effect;

            // Check if the base effect exists.
            if (_baseEffect == null || _baseEffect.IsDisposed)
                _baseEffect = effect;

            return effect.Clone(device);
        }

        /// <summary>
        /// Clears all lights.
        /// </summary>
        public static void ClearLights()
        {
            // Goes through the NumLights setter, so the shader's count is reset to 0 too and the
            // next AssignLight writes slot 0 again.
            NumLights = 0;
        }

        /// <summary>
        /// Assigns a light.
        /// </summary>
        /// <param name="light">The light.</param>
        /// <returns><c>true</c> if a light was able to be assigned, <c>false</c> otherwise.</returns>
        public static bool AssignLight(Light light)
        {
            // If the max number of lights, stop.
            if (NumLights == _maxLights)
                return false;

            // Assign light.
            light.Assign(_baseEffect.Parameters["lights"].Elements[NumLights]);

            // Increment light count.
            NumLights++;

            // The light was written to lights element NumLights before the increment: after
            // ClearLights the first call fills element 0 and sets the count to 1, and at Low the
            // third call finds the count equal to 2 and returns false.
            return true;
        }

        /// <summary>
        /// Assigns a shadow light.
        /// </summary>
        /// <param name="light">The light.</param>
        public static void AssignShadowLight(DirectionalLight light)
        {
            // At High the light goes to the separate shadowLight parameter and leaves the lights
            // array alone; at Low it takes an ordinary slot like any other light, and
            // AssignLight's result is not passed on.
            if (_detailLevel == DetailLevels.High)
                light.Assign(_baseEffect.Parameters["shadowLight"]);
            else
                AssignLight(light);
        }

        /// <summary>
        /// Gets the full name of the effect.
        /// </summary>
        /// <param name="effectName">Name of the effect.</param>
        /// <returns>System.String.</returns>
        private static string GetFullName(string effectName)
        {
            // Appends the detail suffix, so Shaders\Phong becomes Shaders\PhongLow or
            // Shaders\PhongHigh; a level outside the two named ones keeps the name unchanged.
            switch (_detailLevel)
            {
                case DetailLevels.Low:
                    return effectName + "Low";
                case DetailLevels.High:
                    return effectName + "High";
                default:
                    return effectName;
            }
        }
    }
}
