/*
 * Picks the mapper class whose DeviceTypeTag equals a device root name and runs its Initialize or
 * Remove for a module. Each call rescans the executing assembly, creates a new instance, and does
 * nothing when no tag matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace prineTia.QuaritoMapping
{
    public class xDeviceBase
    {
        public void InvokeInitialization(string rootName, string moduleName)
        {
            // The comparison is exact and case-sensitive, so "medonic" would find nothing; if
            // several types share a tag, the first one returned is used.
            Type mapper = Assembly.GetExecutingAssembly().GetTypes().Where(t => t.GetCustomAttributes(typeof(DeviceTypeTagAttribute), false).Any(attr => (attr as DeviceTypeTagAttribute).TypeTag == rootName)).FirstOrDefault();

            if (mapper != null)
            {
                var instance = Activator.CreateInstance(mapper) as IDeviceMapper;
                instance.Initialize(moduleName);
            }
        }

        public void InvokeRemove(string rootName, string moduleName)
        {
            Type mapper = Assembly.GetExecutingAssembly().GetTypes().Where(t => t.GetCustomAttributes(typeof(DeviceTypeTagAttribute), false).Any(attr => (attr as DeviceTypeTagAttribute).TypeTag == rootName)).FirstOrDefault();

            if (mapper != null)
            {
                var instance = Activator.CreateInstance(mapper) as IDeviceMapper;
                instance.Remove(moduleName);
            }
        }
    }
}
