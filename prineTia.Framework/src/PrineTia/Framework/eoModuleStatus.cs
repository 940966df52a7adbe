/*
 * Marks a module as existing, new or to delete; None is 0.
 */
namespace prineTia.Framework
{
    public enum eoModuleStatus
    { 
        None,
        Existing,
        New,
        Delete,
    }
}
