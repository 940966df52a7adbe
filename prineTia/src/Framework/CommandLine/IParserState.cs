/*
 * Parser state contract that exposes its list of ParsingError items through a get-only property.
 */
namespace prineTia.Framework.CommandLine
{
    using System.Collections.Generic;

    public interface IParserState
    {
        IList<ParsingError> Errors { get; }
    }
}
