#region -------------------------------- USING DIRECTIVES --------------------------------

using Microsoft.Xna.Framework;
using System;

#endregion

namespace PrineTia.Framework.UI
{
    /// <summary>
    /// Represents a text string that contains the FPS value.
    /// </summary>
    public class FrameRate : TextString
    {
        #region -------------------------------- PROPERTIES --------------------------------
        
        #region Public Properties

        /// <summary>
        /// String used to format the FrameRate's text.
        /// </summary>
        public string FormatString
        {
            get { return _formatString; }
            set { _formatString = value; }
        }

        /// <summary>
        /// Time, in seconds, for when the framerate must be refreshed.
        /// </summary>
        public double RefreshInterval
        {
            get { return _refreshInterval; }
            set
            {
                _refreshInterval = value;
                // Resetting the elapsed counter to the interval makes the next Update refresh the
                // text at once, since any positive frame time pushes it past the interval.
                _seconds = value;
            }
        }

        #endregion

        /// <summary>
        /// String used to format the FrameRate's text.
        /// </summary>
        private string _formatString = "{0}";

        /// <summary>
        /// Time, in seconds, for when the framerate must be refreshed.
        /// </summary>
        private double _refreshInterval = .5f;

        /// <summary>
        /// Number of seconds since last refresh.
        /// </summary>
        private double _seconds = .5;

        /// <summary>
        /// Running total of frame rate.
        /// </summary>
        private double _runningTotal;

        /// <summary>
        /// Number of samples taken of the framerate.
        /// </summary>
        private double _samples;

        #endregion
        #region -------------------------------- METHODS --------------------------------

        #region Public Methods

        /// <summary>
        /// The elapsed counter starts at the interval, so the first Update that adds any time
        /// produces text right away.
        /// </summary>
        public FrameRate(string fontName)
            : base(fontName) {}
        
        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="frameRate">TextString to copy from.</param>
        public FrameRate(FrameRate frameRate)
            : base(frameRate)
        {
            _formatString = frameRate._formatString;
            _refreshInterval = frameRate._refreshInterval;
            _seconds = frameRate._seconds;
            _runningTotal = frameRate._runningTotal;
            _samples = frameRate._samples;
        }

        /// <summary>
        /// Updates the framerate.
        /// </summary>
        /// <param name="gameTime">A snapshot of the game's timing values.</param>
        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            // Increment the number of seconds elapsed since the last refresh.
            _seconds += gameTime.ElapsedRealTime.TotalSeconds;

            // If enough time has elapsed...
            if (_seconds > _refreshInterval)
            {
                // Get the current framerate.
                double framerate = 1.0 / gameTime.ElapsedRealTime.TotalSeconds;

                // Increase the total framerate, used for average framerate.
                _runningTotal += framerate;

                // Increase the number of samples.
                _samples++;

                // Update the text field.
                Text = string.Format(_formatString, (int)framerate, (int)(_runningTotal / _samples));

                // Reset the number of seconds.
                _seconds = 0;
            }
        }

        #endregion

        #endregion
    }
}
