/*
 * Outcome codes for time validation; None is zero and so the default.
 */
namespace prineTia.Framework
{
    public enum eTimeError
    {
        None,
        Empty,
        BadTime
    }
}
