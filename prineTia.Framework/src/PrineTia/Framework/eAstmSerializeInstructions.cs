/*
 * Holds flags that steer how ASTM and HL7 objects turn themselves into field text.
 */
using System;

namespace prineTia.Framework
{
    [Flags()]
    public enum eAstmSerializeInstructions
    {
        /// <summary>
        /// Default is 0, no options. Flags combine: UseComponentSeparator | OmitDescription is 3.
        /// </summary>
        Default                = 0x00,
        UseComponentSeparator  = 0x01,
        OmitDescription        = 0x02,
        OmitRefRangeTo         = 0x04,
        OmitRefRangeToIfSingle = 0x08
    }
}
