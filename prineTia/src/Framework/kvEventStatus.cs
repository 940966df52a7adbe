/*
 * Byte-backed event status: None, OnLine or OffLine, valued 0 to 2.
 */
namespace prineTia.Framework
{
    public enum kvEventStatus : byte
    {
        None,
        OnLine,
        OffLine
    }
}
