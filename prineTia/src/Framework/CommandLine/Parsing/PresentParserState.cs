/*
 * Bit flags for one parser step; Success, Failure and MoveOnNextElement are 1, 2 and 4, so Success
 * combined with MoveOnNextElement is 5.
 */
namespace prineTia.Framework.CommandLine.Parsing
{
    using System;

    [Flags]
    internal enum PresentParserState : ushort
    {
        Undefined = 0,

        Success = 1 << 0,

        Failure = 1 << 1,

        MoveOnNextElement = 1 << 2
    }
}
