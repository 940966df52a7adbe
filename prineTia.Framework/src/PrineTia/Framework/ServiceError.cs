/*
 * Holds the Windows error-severity levels recorded when a service is configured.
 */
namespace prineTia.Framework
{
    public enum ServiceError
    {
        Ignore = 0x00000000,
        Normal = 0x00000001,
        Severe = 0x00000002,
        Critical = 0x00000003
    }
}
