/*
 * Pairs an object with a float distance so that a list of these entries sorts by that distance,
 * largest first.
 */
using System;

namespace PrineTia.Framework.Graphics
{
    /// <summary>
    /// Represents an entry within a depth sorted list.
    /// </summary>
    public class DepthSortEntry : IComparable<DepthSortEntry>
    {
        private float _distance;
        private ObjectX _object;

        #region Accessors

        public float Distance
        {
            get { return _distance; }

            set { _distance = value; }
        }

        public ObjectX Object
        {
            get { return _object; }

            set { _object = value; }
        }

        #endregion

        public DepthSortEntry(float distance, ObjectX obj)
        {
            _distance = distance;
            _object = obj;
        }

        public int CompareTo(DepthSortEntry other)
        {
            // When this entry is at 2 and the other is at 5, the sign is +1, so this entry sorts
            // after the other, which gives descending distance order.
            return Math.Sign(other._distance - _distance);
        }
    }
}
