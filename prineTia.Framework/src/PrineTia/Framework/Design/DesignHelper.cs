/*
 * Keeps a static list of assemblies and answers reflection queries over them for design-time code:
 * which types derive from a base, which carry XmlSerializableAttribute, and the display and
 * processor names set by attributes. The queries only see types in assemblies registered
 * beforehand, and every caller shares the one list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace PrineTia.Framework.Design
{
    public static class DesignHelper
    {
        /// <summary>
        /// The order of registration sets the order of results, and an assembly added twice is
        /// scanned twice, so its types appear twice.
        /// </summary>
        private static List<Assembly> _assemblies = new List<Assembly>();

        public static void RegisterAssembly(Assembly assembly)
        {
            _assemblies.Add(assembly);
        }

        public static void UnregisterAssembly(Assembly assembly)
        {
            // List.Remove drops only the first occurrence of an assembly that was registered
            // twice.
            _assemblies.Remove(assembly);
        }

        public static void UnregisterAssemblies()
        {
            _assemblies.Clear();
        }

        /// <summary>
        /// IsSubclassOf leaves out the base type itself, so it is appended once at the end, and
        /// only when it is not abstract.
        /// </summary>
        public static Type[] GetChildTypes(Type baseType)
        {
            List<Type> types = new List<Type>();

            Type[] assemblyTypes;

            foreach (Assembly assembly in _assemblies)
            {
                assemblyTypes = assembly.GetTypes();

                foreach (Type type in assemblyTypes)
                    if (type.IsSubclassOf(baseType))
                        types.Add(type);
            }

            if (!baseType.IsAbstract)
                types.Add(baseType);

            return types.ToArray();
        }

        public static string GetDisplayName(Type type)
        {
            // Looks only at attributes declared on the type itself; without one, the plain type
            // name is returned.
            object[] attributes = type.GetCustomAttributes(typeof(DisplayNameAttribute), false);

            if (attributes.Length > 0)
                return (attributes[0] as DisplayNameAttribute).DisplayName;

            return type.Name;
        }

        public static string GetObjectProcessorName(Type objectType)
        {
            // Inherited attributes count here, so a subclass without its own ProcessorAttribute
            // reports its base's processor; an empty string means none was found.
            object[] attributes = objectType.GetCustomAttributes(typeof(ProcessorAttribute), true);

            if (attributes.Length > 0)
                return (attributes[0] as ProcessorAttribute).ProcessorName;
            else
                return "";
        }

        public static Type[] GetSerializableTypes()
        {
            List<Type> types = new List<Type>();

            Type[] assemblyTypes;

            foreach (Assembly assembly in _assemblies)
            {
                assemblyTypes = assembly.GetTypes();

                foreach (Type type in assemblyTypes)
                {
                    // Unlike the processor lookup, inheritance is not followed here, so a subclass
                    // is listed only if it carries its own attribute.
                    if (type.GetCustomAttributes(typeof(XmlSerializableAttribute), false).Length > 0)
                    {
                        types.Add(type);
                    }
                }
            }

            return types.ToArray();
        }
    }
}
