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
        // 024 CD1800
        FRAME_FOUND     = CompleteFrame,
        CORRUPT_FRAME   = BadChecksum,
        NEED_MORE_DATA  = PartialFrame,
        // 034 SelectUrine
        HaveFrame       = CompleteFrame,
        NeedMoreBytes   = PartialFrame,
        // 035 McUrine120
        Complete        = CompleteFrame,
        Incomplete      = PartialFrame,
        // 036 Abacus
        END_OF_FRAME    = CompleteFrame,
        BAD_CHECKSUM    = BadChecksum,
        NO_FRAME        = None,
        NIL             = None,
        // 038 Emerald
        Frame           = CompleteFrame,
        Message         = PartialFrame,

        // 051 Urisys1100, 083 StatusPlus
        NeedMoreInfo = PartialFrame,
        // 062 Medonic
        NO_DATA_RETURNED = None,
        COMPLETE_MSG_RETURNED = CompleteFrame,
    }
}
