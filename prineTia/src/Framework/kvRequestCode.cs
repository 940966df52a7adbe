/*
 * Byte-backed request codes from None at 0 to StatusReport at 4; the trailing comma is legal C#.
 */
namespace prineTia.Framework
{
    public enum kvRequestCode : byte
    {
        None,
        Hello,
        OpenResource,
        CloseResource,
        StatusReport,

    }
}
