using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics
{
    /// <summary>
    /// A class to hold a keyframe of data.
    /// </summary>
    /// <typeparam name="TDataType">Type of data to hold within the keyframe.</typeparam>
    public class Keyframe<TDataType> : IComparable<Keyframe<TDataType>>
    {
        /// <summary>
        /// Time of the keyframe.
        /// </summary>
        public TimeSpan Time;

        /// <summary>
        /// Value of the keyframe.
        /// </summary>
        public TDataType Value;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="time">Time for the keyframe.</param>
        /// <param name="value">Value for the keyframe.</param>
        public Keyframe(TimeSpan time, TDataType value)
        {
            Time = time;
            Value = value;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="time">Time of the keyframe in milliseconds.</param>
        /// <param name="value">Value of the keyframe.</param>
        public Keyframe(int time, TDataType value)
        {
            // Builds the time from milliseconds; for example, 1500 gives 1.5 seconds.
            Time = new TimeSpan(0, 0, 0, 0, time);
            Value = value;
        }

        #region IComparable<Keyframe<TDataType>> Members

        /// <summary>
        /// Compares one keyframe to another, typically used for sorting.
        /// </summary>
        /// <param name="other">Other keyframe to compare to.</param>
        /// <returns>Returns an int representing the order of the two keyframes by time.</returns>
        public int CompareTo(Keyframe<TDataType> other)
        {
            // The result orders the keyframes by their times.
            return Time.CompareTo(other.Time);
        } // End Method CompareTo

        #endregion  
    }
}
