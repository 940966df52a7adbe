/*
 * Base for game screens that a ScreenManager updates and draws, fading each screen on and off
 * through one shared progress value. Each frame Update records focus, steps the transition toward
 * on or off through UpdateTransition, and sets ScreenState from whether the step is still moving.
 * ExitScreen either removes the screen at once or marks it exiting, so that Update removes it when
 * the off transition ends. LoadContent creates a per-screen ContentManager, and UnloadContent
 * releases it.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace PrineTia.Framework.GameState
{
    public abstract class Screen
    {
        #region Properties

        public bool IsPopup
        {
            get { return _isPopup; }
            protected set { _isPopup = value; }
        }

        public TimeSpan TransitionOnTime
        {
            get { return _transitionOnTime; }
            protected set { _transitionOnTime = value; }
        }

        public TimeSpan TransitionOffTime
        {
            get { return _transitionOffTime; }
            protected set { _transitionOffTime = value; }
        }

        public float TransitionProgress
        {
            get { return _transitionProgress; }
            protected set { _transitionProgress = value; }
        }

        /// <summary>
        /// Opacity runs opposite to progress: progress 0 gives 255 (fully shown), 1 gives 0, and
        /// 0.5 gives 127 after truncation.
        /// </summary>
        public byte TransitionAlpha
        {
            get { return (byte)(255 - TransitionProgress * 255); }
        }

        public ScreenState ScreenState
        {
            get { return _screenState; }
            protected set { _screenState = value; }
        }

        public bool IsExiting
        {
            get { return _isExiting; }
            protected set { _isExiting = value; }
        }

        /// <summary>
        /// A screen that is transitioning off or hidden is never active, even when nothing else has
        /// focus.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return !_otherScreenHasFocus &&
                     (_screenState == ScreenState.TransitionOn ||
                      _screenState == ScreenState.Active);
            }
        }

        public ScreenManager ScreenManager
        {
            get { return _screenManager; }
            internal set { _screenManager = value; }
        }

        public ContentManager Content
        {
            get { return _content; }
        }

        public GraphicsDevice Device
        {
            // ScreenManager must be assigned before this is read.
            get { return _screenManager.GraphicsDevice; }
        }

        #endregion

        #region Fields

        private bool _isPopup = false;

        private TimeSpan _transitionOnTime = TimeSpan.Zero;
        private TimeSpan _transitionOffTime = TimeSpan.Zero;
        /// <summary>
        /// Starts at 1, fully off, so a new screen fades in from invisible toward 0.
        /// </summary>
        private float _transitionProgress = 1;

        private ScreenState _screenState = ScreenState.TransitionOn;
        private bool _isExiting = false;
        private bool _otherScreenHasFocus = false;

        private ScreenManager _screenManager;
        private ContentManager _content;

        #endregion

        /// <summary>
        /// Loads graphics content for this Screen.
        /// </summary>
        public virtual void LoadContent()
        {
            // Created only once, so a second LoadContent keeps the existing manager; UnloadContent
            // sets it to null so the next load builds a fresh one.
            if (_content == null)
                _content = new ContentManager(ScreenManager.Game.Services, "Content");
        }

        /// <summary>
        /// Unloads graphics content for this screen.
        /// </summary>
        public virtual void UnloadContent()
        {
            if (_content != null)
            {
                _content.Unload();
                _content.Dispose();
                _content = null;
            }
            System.GC.Collect();
        }

        /// <summary>
        /// Updates the screen.
        /// </summary>
        /// <param name="gameTime">The current game time.</param>
        /// <param name="otherScreenHasFocus">True if another screen has focus.</param>
        /// <param name="coveredByOtherScreen">True if this screen is hidden behind another screen.</param>
        public virtual void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            _otherScreenHasFocus = otherScreenHasFocus;
            if (_isExiting)
            {
                _screenState = ScreenState.TransitionOff;
                // While exiting, progress moves toward 1; when it arrives the screen is removed
                // and the flag is cleared.
                if (!UpdateTransition(gameTime, _transitionOffTime, 1))
                {
                    _screenManager.RemoveScreen(this);
                    _isExiting = false;
                }
            }
            else if (coveredByOtherScreen)
            {
                // A covered screen fades out and settles in Hidden once progress reaches 1.
                if (UpdateTransition(gameTime, _transitionOffTime, 1))
                    _screenState = ScreenState.TransitionOff;
                else
                    _screenState = ScreenState.Hidden;
            }
            else
            {
                // Direction -1 moves progress toward 0, and the screen becomes Active when it gets
                // there.
                if (UpdateTransition(gameTime, _transitionOnTime, -1))
                    _screenState = ScreenState.TransitionOn;
                else
                    _screenState = ScreenState.Active;
            }
        }

        /// <summary>
        /// Progresses the state of screen transitioning.
        /// </summary>
        private bool UpdateTransition(GameTime gameTime, TimeSpan time, int direction)
        {
            float transitionDelta;
            // A zero duration makes the step a full unit, so the transition completes in a single
            // update and nothing is divided by zero.
            if (time == TimeSpan.Zero)
                transitionDelta = 1;
            else
                transitionDelta = (float)(gameTime.ElapsedGameTime.TotalMilliseconds / time.TotalMilliseconds);

            // With a 200 ms transition and 16 ms frames, each update adds 0.08 times the
            // direction, so going from 1 to 0 takes about 13 frames.
            _transitionProgress += transitionDelta * direction;

            // Returns false once progress reaches or passes either end, after clamping it back
            // into 0 to 1; true means the transition is still running.
            if (_transitionProgress <= 0 || _transitionProgress >= 1)
            {
                _transitionProgress = MathHelper.Clamp(_transitionProgress, 0, 1);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Updates input states
        /// </summary>
        public virtual void HandleInput()
        {
        }

        /// <summary>
        /// Draws the screen.
        /// </summary>
        public abstract void Draw(GameTime gameTime);

        /// <summary>
        /// Tells the screen to beginning leaving the game.
        /// It will stay alive until its transitioning-off is done (or instantly, if none is set)
        /// </summary>
        public void ExitScreen()
        {
            // With no off time the screen is removed immediately; otherwise Update removes it when
            // the fade finishes.
            if (TransitionOffTime == TimeSpan.Zero)
                _screenManager.RemoveScreen(this);
            else
                _isExiting = true;
        }
    }
}
