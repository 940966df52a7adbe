/*
 * Holds a span of buffer indexes produced by PacketBuffer.GetPatternRange, with start inclusive
 * and end exclusive. Two ranges compare equal by value.
 */
namespace prineTia.Framework
{
    public class PatternRange
    {
        #region Data members
        public int start;
        public int end;
        #endregion

        #region Construction
        public PatternRange(int start_, int end_)
        {
            this.start = start_;
            this.end = end_;
        }
        #endregion

        #region Helpers

        /// <summary>
        /// (-1, -1) marks "no match", and its Length is 0.
        /// </summary>
        public static readonly PatternRange Empty = new PatternRange(-1, -1);

        public int Length
        {
            get
            {
                // If either end is negative, the range counts as empty; otherwise the length is
                // end minus start, so (1, 4) gives 3.
                if (start < 0 || end < 0)
                    return 0;
                return end - start;
            }
        }
        #endregion

        #region Equality implementation
        public override bool Equals(object obj)
        {
            if (!(obj is PatternRange))
                return false;
            // The is check returns false for null or for any other type; otherwise the two ranges
            // are compared by start and end.
            return (this == (PatternRange)obj);
        }

        public override int GetHashCode()
        {
            int hash = 17;
            // Combines both fields with 17 and 23, so ranges that are equal under == hash alike.
            hash = hash * 23 + start.GetHashCode();
            hash = hash * 23 + end.GetHashCode();
            return hash;
        }

        public static bool operator == (PatternRange x, PatternRange y)
        {
            if (object.ReferenceEquals(x, y))
                return true;
            if (object.ReferenceEquals(x, null) || object.ReferenceEquals(y, null))
                return false;
            return (x.start == y.start
                && x.end == y.end);
        }

        public static bool operator != (PatternRange x, PatternRange y)
        {
            return !(x == y);
        }
        #endregion
    }
}
