/*
 * Shows an animated "Loading" message while new screens load. The constructor tells every current
 * screen to exit. Once this screen is active and alone on the stack, Update starts a thread that
 * redraws and presents the animation about every 33 ms. Meanwhile the calling thread adds the
 * queued screens, which loads their content. Update then signals and joins the thread, resets the
 * game's elapsed time and removes this screen.
 */
using System;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Diagnostics;
using PrineTia.Framework.UI;

namespace PrineTia.Framework.GameState
{
    /// <summary>
    /// The loading screen coordinates transitions between the menu system and the
    /// game proper.
    /// </summary>
    public class LoadingScreen : Screen
    {
        private Screen[] _screensToLoad;
        private Thread _backgroundThread;
        /// <summary>
        /// A ManualResetEvent stays signalled once Set is called, so the worker's next wait returns
        /// true and its loop ends.
        /// </summary>
        private EventWaitHandle _backgroundThreadExit;

        private GraphicsDevice _device;

        private GameTime _loadStartTime;
        /// <summary>
        /// Only the background thread adds to this timer, so draws from the main loop before the
        /// load starts show no dots.
        /// </summary>
        private TimeSpan _loadingTimer;

        private TextString _loadingString;

        protected TimeSpan LoadingTimer { get { return _loadingTimer; } }

        public LoadingScreen(ScreenManager screenManager, string fontName, params Screen[] screensToLoad)
        {
            // Tell all the current screens to exit.

            foreach (Screen screen in screenManager.GetScreens())
            {
                screen.ExitScreen();
            }

            // Set the loading screen to be transitioned on for a minimum of half a second.

            this.TransitionOnTime = TimeSpan.FromSeconds(0.5);

            _screensToLoad = screensToLoad;

            _loadingString = new TextString(fontName);

            _backgroundThread = new Thread(BackgroundWorkerThread);
            _backgroundThreadExit = new ManualResetEvent(false);

            _device = screenManager.GraphicsDevice;
        }

        public override void LoadContent()
        {
            base.LoadContent();

            _loadingString.LoadContent(this.Content);
        }

        public override void UnloadContent()
        {
            base.UnloadContent();

            if (_loadingString != null)
            {
                _loadingString.UnloadContent();
            }
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, 
            bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            // The length check waits until the exiting screens have finished and been removed;
            // removing this screen at the end keeps the block from running twice.
            if (this.ScreenState == ScreenState.Active &&
                this.ScreenManager.GetScreens().Length == 1)
            {
                // If all the previous screens have finished transitioning
                // off, it is time to actually perform the load.

                // Start the background worker thread
                if (_backgroundThread != null)
                {
                    // Stored before Start because the worker's GetGameTime builds its time values
                    // from it.
                    _loadStartTime = gameTime;
                    _backgroundThread.Start();
                }

                foreach (Screen screen in _screensToLoad)
                {
                    if (screen != null)
                    {
                        // AddScreen loads content at once when a device exists, so this loop is
                        // the slow work that the animation covers.
                        this.ScreenManager.AddScreen(screen);
                    }
                }

                if (_backgroundThread != null)
                {
                    _backgroundThreadExit.Set();
                    _backgroundThread.Join();
                }

                // Once the load has finished, reset the elapsed time, and remove this screen.

                this.ScreenManager.Game.ResetElapsedTime();
                // The elapsed time was reset just before, so the first frame after loading does
                // not report the whole load as its frame time.
                this.ScreenManager.RemoveScreen(this);
            }
        }

        public override void Draw(GameTime gameTime)
        {
            // The dot count cycles from 0 to 9 at five steps per second: 1.3 s gives 6 dots, and
            // 2.1 s gives 10 % 10 = 0.
            int dotCount = (int)(_loadingTimer.TotalSeconds * 5.0) % 10;

            _loadingString.Text = "Loading" + new string('.', dotCount);
            // The text size changes with the number of dots, so the centring is recomputed on
            // every draw.
            _loadingString.PositionX = (Device.Viewport.Width - _loadingString.SizeX) / 2.0f;
            _loadingString.PositionY = (Device.Viewport.Height - _loadingString.SizeY) / 2.0f;
            _loadingString.Color = new Color((byte)255, (byte)255, (byte)255, (byte)this.TransitionAlpha);

            this.ScreenManager.SpriteBatch.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.SaveState);

            _loadingString.Draw(gameTime, this.ScreenManager.SpriteBatch);
            
            this.ScreenManager.SpriteBatch.End();
        }

        private void BackgroundWorkerThread()
        {
            // Start sampling game time
            long lastTime = Stopwatch.GetTimestamp();

            // Runs until another thread calls _backgroundThreadExit.Set
            while (!_backgroundThreadExit.WaitOne(33, false))
            {
                // Calculate accurate game time from high-frequency timer
                GameTime gameTime = GetGameTime(ref lastTime);

                // WaitOne(33) returns false on timeout, so the loop body runs roughly every 33 ms
                // until the exit event is set.
                _loadingTimer += gameTime.ElapsedGameTime;

                DrawLoadAnimation(gameTime);
            }
        }

        private GameTime GetGameTime(ref long lastTime)
        {
            long currentTime = Stopwatch.GetTimestamp();
            long timestampDelta = currentTime - lastTime;
            lastTime = currentTime;

            // Multiplying before dividing keeps precision: a delta of 99,000 at a frequency of
            // 3,000,000 gives 330,000 TimeSpan ticks, which is 33 ms.
            TimeSpan elapsed = TimeSpan.FromTicks(timestampDelta * TimeSpan.TicksPerSecond
                                              / Stopwatch.Frequency);

            return new GameTime(_loadStartTime.TotalRealTime + elapsed, elapsed,
                                _loadStartTime.TotalGameTime + elapsed, elapsed);
        }

        private void DrawLoadAnimation(GameTime gameTime)
        {
            // Make sure we weren't given a device that is already disposed
            if (_device == null || _device.IsDisposed)
                return;

            // The catch sets _device to null after any failure, so the check above ends the
            // animation for the rest of the load.
            try
            {
                _device.Clear(Color.Black);

                Draw(gameTime);

                _device.Present();
            }
            catch
            {
                // Swallow exception 
                // The only way this can fail is because of a multi-threading 
                // related device access violation. Instead of locking everything 
                // down and slowing things up, we'll just swallow the exception 
                // since its only a temporary situation and we don't care that 
                // much about the loading animation
                _device = null;
            }
        }
    }
}
