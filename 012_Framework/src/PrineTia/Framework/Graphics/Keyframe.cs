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
        /// <returns>Returns an int representing how far apart the two keyframes are.</returns>
        public int CompareTo(Keyframe<TDataType> other)
        {
            // The result is the time difference in whole milliseconds, so keyframes less than 1 ms
            // apart compare as equal, and gaps of more than about 24.8 days overflow the int.
            return (int)(Time - other.Time).TotalMilliseconds;
        } // End Method CompareTo

        #endregion  
    }
}
