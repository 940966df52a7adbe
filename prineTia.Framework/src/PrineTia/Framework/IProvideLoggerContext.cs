/*
 * Supplies where logs go, whose they are and the highest level to record.
 */
namespace prineTia.Framework
{
    public interface IProvideLoggerContext
    {
        string LogDirectory { get; }
        string CallerName   { get; }
        LL     MaxLogLevel  { get; }
    }
}
