/*
 * Classifies a module; lowercase member names also give lowercase ToString text.
 */
namespace prineTia.Framework
{
    public enum ModuleType
    {
        none,
        system,
        connector,
        translator
    }
}
