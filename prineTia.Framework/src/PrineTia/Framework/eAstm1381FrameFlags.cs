/*
 * Holds options for building a 1381 frame; None is 0.
 */
using System;

namespace prineTia.Framework
{
    [Flags()]
    public enum eAstm1381FrameFlags
    {
        None        = 0,
        FillBuffer  = 1  // Fill buffer to max length
    }
}
