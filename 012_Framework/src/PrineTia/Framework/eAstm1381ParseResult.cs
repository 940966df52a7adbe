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
        MissingFrameNr  = 8,

        // 051 Urisys1100, 083 StatusPlus
        Complete = CompleteFrame,
        Incomplete = PartialFrame,
        NeedMoreInfo = PartialFrame,
        // 062 Medonic
        NO_DATA_RETURNED = None,
        COMPLETE_MSG_RETURNED = CompleteFrame,
    }
}
