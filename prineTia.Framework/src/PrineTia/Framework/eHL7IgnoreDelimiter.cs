/*
 * Holds HL7 delimiter-ignore flags. Component and Repeat use the opposite bits from
 * eAstmIgnoreDelimiter, so never cast one enum to the other.
 */
using System;

namespace prineTia.Framework
{
    [Flags()]
    public enum eHL7IgnoreDelimiter
    {
        None         = 0x00,
        Field        = 0x01,
        Component    = 0x02,
        Repeat       = 0x04,
        SubComponent = 0x08,
        Record       = 0x10
    }
}
