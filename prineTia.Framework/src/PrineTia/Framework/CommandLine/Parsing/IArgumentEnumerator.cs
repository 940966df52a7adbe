/*
 * Walks command-line arguments forwards and backwards. Next reads the following argument without
 * moving to it.
 */
namespace prineTia.Framework.CommandLine.Parsing
{
    interface IArgumentEnumerator
    {
        string Current { get; }
        string Next { get; }
        bool IsLast { get; }
        bool MoveNext();
        bool MovePrevious();
        string GetRemainingFromNext();
    }
}
