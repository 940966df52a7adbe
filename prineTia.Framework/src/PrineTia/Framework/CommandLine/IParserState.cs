/*
 * Exposes the errors collected while parsing the command line.
 */
using System.Collections.Generic;

namespace prineTia.Framework.CommandLine
{
    public interface IParserState
    {
        IList<ParsingError> Errors { get; }
    }
}
