/*
 * Holds text formatting options; values combine as flags.
 */
using System;

namespace prineTia.Framework
{
    [Flags()]
    public enum eStringAfiOptions
    {
        None             =  0,
        DateTimeStandard =  1,
        DateTimeMedium   =  2,
        DateOnly         =  4,
        DateTimeDTSZ     =  8,
        DateTimeDTS      = 16,
        DateTimeDTZ      = 32,
        /// <summary>
        /// BoolAsDigit sits beside the date bits, so DateOnly | BoolAsDigit is 68.
        /// </summary>
        BoolAsDigit      = 64,
    }
}
