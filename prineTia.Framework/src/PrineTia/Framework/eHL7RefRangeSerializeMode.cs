/*
 * Holds flags using the same two option bits as eAstmSerializeInstructions.
 */
using System;

namespace prineTia.Framework
{
    [Flags()]
    public enum eHL7RefRangeSerializeMode
    {
        Default             = 0x00,
        UseComponentSeparator = 0x01,
        OmitDescription     = 0x02,
    }
}
