/*
 * Holds the frame length settings for a link. Serial and TpcIp carry numeric lengths, so casting
 * gives the length. Custom is Int32.MinValue, which no real positive length can equal.
 */
using System;

namespace prineTia.Framework
{
    public enum eAstm1381FrameSize
    {
        None   = 0,
        Serial = 239,
        TpcIp  = 63993,
        Custom = Int32.MinValue
    }
}
