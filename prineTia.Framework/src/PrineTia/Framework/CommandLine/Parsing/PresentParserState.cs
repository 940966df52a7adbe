/*
 * Holds parser state flags, e.g. Success | MoveOnNextElement = 5.
 */
using System;

namespace prineTia.Framework.CommandLine.Parsing
{
    [Flags]
    enum PresentParserState : ushort
    {
        Undefined = 0x0,
        Success = 0x1,
        Failure = 0x2,
        MoveOnNextElement = 0x4
    }
}
