/*
 * Holds the result of checking a date, with None meaning valid.
 */
namespace prineTia.Framework
{
    public enum eDateError
    {
        None,
        Empty,
        Future,
        BadDate,
        TooOld
    }
}
