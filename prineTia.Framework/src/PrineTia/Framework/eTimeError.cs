/*
 * Holds the result of checking a time, with None meaning valid.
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
