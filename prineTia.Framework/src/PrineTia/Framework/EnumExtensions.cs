/*
 * Tests whether every bit of flag_ is set in enum_ by comparing as 64-bit integers, so a zero flag
 * always returns true.
 */
using System;
using System.Diagnostics;


namespace prineTia.Framework
{
    public static class EnumExtensions
    {
        public static bool Has<TEnum>(this TEnum enum_, TEnum flag_)
            where TEnum : struct, IConvertible
        {
            Debug.Assert(typeof(TEnum).IsEnum, @"Must be Enum");

            long sei64 = enum_.ToInt64(null);
            long iFlag = flag_.ToInt64(null);

            return (sei64 & iFlag) == iFlag;
        }
    } // class
} // ns
