/*
 * Holds byte-sized request codes with explicit values 0 to 4.
 */
namespace prineTia.Framework
{
    public enum kvRequestCode : byte
    {
        None          = 0,
        Hello         = 1,
        OpenResource  = 2,
        CloseResource = 3,
        StatusReport  = 4,

        // 067 FaxManJrProxy
        FaxOperation  = 5,
    }
}
