/*
 * Marks a class that raises events through Extensions.FireEvent.
 */
namespace prineTia.Framework
{
    public interface IEventSource
    {
    }
}
