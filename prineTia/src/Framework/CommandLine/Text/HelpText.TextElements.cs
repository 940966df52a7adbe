namespace prineTia.Framework.CommandLine.Text
{
    /// <summary>
    /// Represents a delegate invoked on errors with errors.
    /// </summary>
    /// <param name="current">The <see cref="HelpText"/> subject of the invocation.</param>
    public delegate void ParsingErrorsHandler(HelpText current);
}
