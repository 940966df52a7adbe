/*
 * Loads a module's plug-in: the assembly named by its image_name from the engine's folder, the
 * xIPlugin type in it, built with the module, its params (param_default overridden by param) and
 * this activator.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace prineTia.Framework
{
    public class PluginActivator : IPluginActivator
    {
        private readonly string m_dir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Raised for every plug-in this activator has made (translators and their connectors).
        /// </summary>
        public event Action<xIPlugin> Loaded;

        public xIPlugin LoadPlugin(xModule module_)
        {
            string file = module_.image_name ?? string.Empty;
            if (!file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && !file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                file += ".dll";
            Type[] ctorArgs = { typeof(xModule), typeof(xParamDictionary), typeof(IPluginActivator) };
            try
            {
                Assembly assembly = Assembly.LoadFrom(Path.Combine(m_dir, file));
                Type type = assembly.GetTypes().FirstOrDefault((t) => !t.IsAbstract && typeof(xIPlugin).IsAssignableFrom(t) && t.GetConstructor(ctorArgs) != null);
                if (type == null)
                    throw new PLuginLoadException("No plug-in type in " + file + " for module " + module_.module_name, null);
                xParamDictionary p = ConfigDb.Instance.ReadParams(module_.module_type, module_.module_subtype, module_.module_name);
                var plugin = (xIPlugin)Activator.CreateInstance(type, module_, p, this);
                Loaded?.Invoke(plugin);
                return plugin;
            }
            catch (PLuginLoadException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PLuginLoadException("Unable to load " + file + " for module " + module_.module_name + ": " + (ex.InnerException ?? ex).Message, ex);
            }
        }
    }
}
