/*
 * Holds byte-sized command codes with fixed explicit values from 0 to 6; each fits one byte.
 */
namespace prineTia.Framework
{
    public enum kvCommandCode : byte
    {
        None                = 0,
        CompendiumRequest   = 1,
        ResultRequest       = 2,
        LicenseStatusRequest = 3,
        FileRequest         = 4,
        AccessionBlockRequest = 5,
        PersistentUpdate    = 6,
    }
}
