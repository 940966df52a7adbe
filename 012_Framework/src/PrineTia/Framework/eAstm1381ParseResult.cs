/*
 * Holds the outcome of parsing bytes into a frame. Outcomes combine as flags, e.g. CompleteFrame |
 * BadChecksum = 6; test with HasFlag.
 */
using System;

namespace prineTia.Framework
{
    [Flags()]
    public enum eAstm1381ParseResult
    {
        None            = 0,
        PartialFrame    = 1,
        CompleteFrame   = 2,
        BadChecksum     = 4,
        MissingFrameNr  = 8
    }
}
