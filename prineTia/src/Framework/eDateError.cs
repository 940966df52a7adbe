/*
 * Outcome codes for date validation; None is the zero value and so the default.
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
