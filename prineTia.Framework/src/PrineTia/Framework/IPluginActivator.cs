/*
 * Turns a module description into a running plugin instance.
 */
namespace prineTia.Framework
{
    public interface IPluginActivator
    {
        xIPlugin LoadPlugin(xModule module_);
    }
}
