/*
 * Keeps an ordered stack of screens, with the last one topmost, and drives them as a drawable game
 * component. Update reads input once, then walks the stack from top to bottom. It tells each
 * screen whether something above already has input focus and whether a non-popup above covers it,
 * and gives input only to the highest active screen. Draw paints from bottom to top. Screens load
 * content in AddScreen once this component has loaded its content and otherwise in its LoadContent.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Diagnostics;

namespace PrineTia.Framework.GameState
{
    /// <summary>
    /// The screen manager is a component which manages one or more Screen
    /// instances. It maintains a stack of screens, calls their Update and Draw
    /// methods at the appropriate times, and automatically routes input to the
    /// topmost active screen.
    /// </summary>
    public class ScreenManager : DrawableGameComponent
    {
        private IGraphicsDeviceService _graphicsDeviceService;

        private SpriteBatch _spriteBatch;

        public Game Game
        {
            get { return base.Game; }
        }
        public GraphicsDevice GraphicsDevice
        {
            get { return base.GraphicsDevice; }
        }

        /// <summary>
        /// A 1 x 1 white texture that FadeBackground stretches over the viewport and tints.
        /// </summary>
        private Texture2D _blankTexture;

        private bool _contentLoaded;

        private List<Screen> _screens = new List<Screen>();
        /// <summary>
        /// A per-frame working copy that Update empties from the top, so screens added or removed
        /// during a screen's Update do not disturb the walk.
        /// </summary>
        private List<Screen> _screensToUpdate = new List<Screen>();

        private bool _traceEnabled;
        public bool TraceEnabled
        {
            get { return _traceEnabled; }
            set { _traceEnabled = value; }
        }

        public SpriteBatch SpriteBatch
        {
            get { return _spriteBatch; }
        }

        public ScreenManager(Game game)
            : base(game)
        {
            // The device service must already be registered in game.Services at construction;
            // AddScreen and RemoveScreen also check it to tell whether a device exists yet.
            _graphicsDeviceService = game.Services.GetService(typeof(IGraphicsDeviceService)) as IGraphicsDeviceService;

            if (_graphicsDeviceService == null)
            {
                throw new InvalidOperationException("No graphics device service.");
            }
        }

        /// <summary>
        /// Initializes the screen manager component.
        /// </summary>
        protected override void LoadContent()
        {
            _spriteBatch = new SpriteBatch(GraphicsDevice);
            _blankTexture = new Texture2D(GraphicsDevice, 1, 1, 1, TextureUsage.None, SurfaceFormat.Color);
            _blankTexture.SetData(new[] { Color.White });

            // Tell each of the screens to load their content.

            foreach (Screen screen in _screens)
            {
                // Screens added before this component loaded its content skipped LoadContent in
                // AddScreen and receive it here.
                screen.LoadContent();
            }

            _contentLoaded = true;
        }

        /// <summary>
        /// Unload your graphics content.
        /// </summary>
        protected override void UnloadContent()
        {
            _contentLoaded = false;

            if (_spriteBatch != null)
            {
                _spriteBatch.Dispose();
            }

            if (_blankTexture != null)
            {
                _blankTexture.Dispose();
            }

            // Tell each of the screens to unload their content.

            foreach (Screen screen in _screens)
            {
                if (screen != null)
                { 
                    screen.UnloadContent();
                }
            }
        }

        /// <summary>
        /// Allows each screen to run logic.
        /// </summary>
        /// <param name="gameTime">A snapshot of the Game timing values.</param>
        public override void Update(GameTime gameTime)
        {
            // Read the keyboard and gamepad.
            InputState.Update();

            // Make a copy of the screens list to work with.

            _screensToUpdate.Clear();

            foreach (Screen screen in _screens)
            {
                _screensToUpdate.Add(screen);
            }

            // An inactive game window counts as focus held elsewhere, so no screen gets
            // HandleInput. With the stack [game, pause popup] in an active window, the popup
            // updates with (false, false) and takes input. The game then updates with (true,
            // false), and is not covered because the screen above it is a popup.
            bool otherScreenHasFocus = !Game.IsActive;
            bool coveredByOtherScreen = false;

            while (_screensToUpdate.Count > 0)
            {
                // Get the topmost screen.

                Screen screen = _screensToUpdate[_screensToUpdate.Count - 1];

                _screensToUpdate.RemoveAt(_screensToUpdate.Count - 1);

                // Update runs before ScreenState is tested, so the test sees the state after this
                // frame's transition step; screens transitioning off or hidden neither take input
                // nor cover others.
                screen.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

                if (screen.ScreenState == ScreenState.Active ||
                    screen.ScreenState == ScreenState.TransitionOn)
                {
                    // If this is the first active screen we came across,
                    // give it a chance to handle input.

                    if (!otherScreenHasFocus)
                    {
                        screen.HandleInput();

                        otherScreenHasFocus = true;
                    }

                    // If this is an active non-popup, inform any subsequent
                    // screens that they are covered by it.

                    if (!screen.IsPopup)
                    {
                        coveredByOtherScreen = true;
                    }
                }
            }

            // Print debug trace to output window?

            if (_traceEnabled)
            {
                TraceScreens();
            }
        }

        private void TraceScreens()
        {
            List<string> screenNames = new List<string>(); 

            foreach (Screen screen in _screens)
            {
                screenNames.Add(screen.GetType().Name);
            }

            Trace.WriteLine(string.Join(", ", screenNames.ToArray()));
        }

        /// <summary>
        /// Tells each screen to draw itself.
        /// </summary>
        /// <param name="gameTime">A snapshot of the Game timing values.</param>
        public override void Draw(GameTime gameTime)
        {
            foreach (Screen screen in _screens)
            {
                if (screen.ScreenState == ScreenState.Hidden)
                {
                    continue;
                }

                // No SpriteBatch is begun here, so each screen's Draw must begin and end any batch
                // it uses.
                screen.Draw(gameTime);
            }
        }

        /// <summary>
        /// Adds a new screen to the screen manager.
        /// </summary>
        /// <param name="screen">Screen to add.</param>
        public void AddScreen(Screen screen)
        {
            // The manager is assigned before LoadContent so the screen can reach it, its device
            // and its SpriteBatch while loading.
            screen.ScreenManager = this;

            if (_contentLoaded && _graphicsDeviceService != null && _graphicsDeviceService.GraphicsDevice != null)
            {
                screen.LoadContent();
            }

            _screens.Add(screen);
        }

        /// <summary>
        /// Removes a screen from the screen manager. You should normally
        /// use Screen.ExitScreen instead, which
        /// will trigger a graceful transition off rather than just
        /// instantly removing the screen.
        /// </summary>
        public void RemoveScreen(Screen screen)
        {
            if (_graphicsDeviceService != null && _graphicsDeviceService.GraphicsDevice != null)
            {
                screen.UnloadContent();
            }

            _screens.Remove(screen);
            // Removing the screen from the working copy as well keeps a screen removed during
            // Update from being updated later in the same frame.
            _screensToUpdate.Remove(screen);
        }

        /// <summary>
        /// Expose an array holding all the screens. We return a copy rather
        /// than the real master list, because screens should only ever be added
        /// or removed using the AddScreen and RemoveScreen methods.
        /// </summary>
        public Screen[] GetScreens()
        {
            return _screens.ToArray();
        }

        /// <summary>
        /// Helper draws a translucent black fullscreen sprite, used for fading
        /// screens in and out, and for darkening the background behind popups.
        /// </summary>
        public void FadeBackground(int alpha)
        {
            Viewport viewport = GraphicsDevice.Viewport;

            // Begins and ends its own batch, so it must not be called while this SpriteBatch is
            // already between Begin and End; SaveState restores device state at End.
            _spriteBatch.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.SaveState);

            _spriteBatch.Draw(_blankTexture,
                              new Rectangle(0, 0, viewport.Width, viewport.Height),
                              new Color((byte)0, (byte)0, (byte)0, (byte)alpha));

            _spriteBatch.End();
        }
    }
}
