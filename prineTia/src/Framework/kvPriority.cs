/*
 * Byte-backed priority levels; Immediate is 1 and Ignore is 5, so a smaller nonzero value sits
 * earlier in the list, and None is zero.
 */
namespace prineTia.Framework
{
    public enum kvPriority : byte
    {
        None,
        Immediate,
        High,
        Normal,
        Low,
        Ignore
    }
}
