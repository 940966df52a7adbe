/*
 * Holds flags naming which ASTM delimiters a parser should treat as plain text, e.g. Field |
 * Component = 5.
 */
using System;

namespace prineTia.Framework
{
    [Flags()]
    public enum eAstmIgnoreDelimiter
    {
        None      = 0x00,
        Field     = 0x01,
        Repeat    = 0x02,
        Component = 0x04,
        Record    = 0x08
    }
}
