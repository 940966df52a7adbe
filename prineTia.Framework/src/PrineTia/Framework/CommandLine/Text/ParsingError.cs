/*
 * Declares the handler called with the current HelpText when parsing reports errors.
 */
namespace prineTia.Framework.CommandLine.Text
{
    public delegate void ParsingErrorsHandler(HelpText current);
}
