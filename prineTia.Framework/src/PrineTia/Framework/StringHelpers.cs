/*
 * Characters that frame instrument text, for `using static prineTia.Framework.StringHelpers` (035).
 */
namespace prineTia.Framework
{
    public static class StringHelpers
    {
        public const char StxChar = '\x02';
        public const char EtxChar = '\x03';
    }
}
