/*
 * Holds byte-sized priorities. Immediate to Low are 1 to 4, so ascending sort follows the listed
 * order; None (0) sorts first and Ignore (5) last.
 */
namespace prineTia.Framework
{
    // Stored by name in SQLite tables (the fax queue).
    [SQLite.StoreAsText]
    public enum kvPriority : byte
    {
        None        = 0,
        Immediate   = 1,
        High        = 2,
        Normal      = 3,
        Low         = 4,
        Ignore      = 5
    }
}
