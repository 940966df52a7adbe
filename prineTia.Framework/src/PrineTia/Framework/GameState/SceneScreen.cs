using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using PrineTia.Framework.Design;
using PrineTia.Framework.Graphics;

namespace PrineTia.Framework.GameState
{
    /// <summary>
    /// Displays a scene.
    /// </summary>
    public abstract class SceneScreen : Screen
    {
        #region Field Region

        private Scene _scene;

        /// <summary>
        /// This cache is static and is shared by every SceneScreen; the first scan's result, or the
        /// last explicitly supplied array, applies to all later loads.
        /// </summary>
        private static Type[] _serializableTypes;

        #endregion

        #region Property Region

        /// <summary>
        /// Scene attached to the screen.
        /// </summary>
        protected Scene
            Scene
        {
            get { return _scene; }
        }

        #endregion

        #region Constructor Region

        /// <summary>
        /// Default constructor.
        /// </summary>
        public SceneScreen()
        {
            _scene = new Scene();
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="sceneFileName">Name of the XML file to load.</param>
        public SceneScreen(string sceneFileName)
        {
            if (!File.Exists(sceneFileName))
            {
                throw new Exception(string.Format("The file named {0} does not exist.", sceneFileName));
            }

            #region Get Serializable Types

            // Scanning assembly types with reflection is costly, so the scan runs only once per
            // process.
            if (_serializableTypes == null)
            {
                List<Type> serializableTypes = new List<Type>();

                // Only types in this engine's assembly are found; game-defined types require the
                // constructor that takes a type array.
                Type[] types = Assembly.GetExecutingAssembly().GetTypes();

                foreach (Type type in types)
                {
                    // Inherited attributes are ignored, so each serializable subclass needs its
                    // own XmlSerializable attribute.
                    if (type.GetCustomAttributes(typeof(XmlSerializableAttribute), false).Length > 0)
                    {
                        serializableTypes.Add(type);
                    }
                }

                _serializableTypes = serializableTypes.ToArray();
            }

            #endregion

            try
            {
                using (Stream inputFile = File.OpenRead(sceneFileName))
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(Scene), _serializableTypes);
                    // A root element that is not a Scene yields null here instead of an exception.
                    _scene = xmlSerializer.Deserialize(inputFile) as Scene;
                    // If Deserialize throws, the stream is still closed before the exception is wrapped.
                    inputFile.Close();
                }
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("The file named {0} does not contain a valid scene definition.", sceneFileName), e);
            }
        }

        /// <summary>
        /// Constructor that allows you to set the serializable types that can be loaded.
        /// </summary>
        /// <param name="sceneFileName">Name of the XML file to load.</param>
        /// <param name="serializableTypes">Types that are class serializable.</param>
        public SceneScreen(string sceneFileName, Type[] serializableTypes)
        {
            if (!File.Exists(sceneFileName))
            {
                throw new Exception(string.Format("The file named {0} does not exist.", sceneFileName));
            }

            // This overwrites the shared cache, so later screens that use the file-only
            // constructor skip the scan and reuse these types.
            _serializableTypes = serializableTypes;

            try
            {
                using (Stream inputFile = File.OpenRead(sceneFileName))
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(Scene), _serializableTypes);
                    _scene = xmlSerializer.Deserialize(inputFile) as Scene;
                    inputFile.Close();
                }
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("The file named {0} does not contain a valid scene definition.", sceneFileName), e);
            }
        }

        #endregion

        #region Method Region

        #region LoadContent / UnloadContent Method

        /// <summary>
        /// Loads all resources necessary for the screen.
        /// </summary>
        public override void LoadContent()
        {
            base.LoadContent();
            // The shared effect cache must be loaded before the scene, because materials fetch
            // effects from it while loading.
            EffectManager.LoadContent(Content);
            _scene.LoadContent(Device, Content);
        } // End Method LoadContent

        /// <summary>
        /// Unloads all resources necessary for the screen.
        /// </summary>
        public override void UnloadContent()
        {
            base.UnloadContent();
            EffectManager.UnloadContent();
            // The scene can be null after a failed load, so unloading must allow for it.
            if (_scene != null)
            {
                _scene.UnloadContent();
            }
        } // End Method UnloadContent

        #endregion

        #region Update / Draw Method

        /// <summary>
        /// Updates the scene.
        /// </summary>
        /// <param name="gameTime">GameTime object holding timing information.</param>
        /// <param name="otherScreenHasFocus">True if another screen has the focus.</param>
        /// <param name="coveredByOtherScreen">True if the screen is being drawn on top of another screen.</param>
        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
            _scene.Update(gameTime, Device);
        } // End Method Update

        /// <summary>
        /// Draws the scene.
        /// </summary>
        /// <param name="gameTime">GameTime object holding timing information about the game.</param>
        public override void Draw(GameTime gameTime)
        {
            _scene.Draw(gameTime, Device);
        } // End Method Draw

        #endregion

        #endregion
    }
}
