/*
 * Declares an internal class with only an empty public constructor.
 */
namespace prineTia.Framework
{
    class UnixUtilities
    {
        public UnixUtilities()
        { }
    }
}
