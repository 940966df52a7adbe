/*
 * Lists fill-order choices; UNDEFINED is value 0, the default for an unset field.
 */
namespace prineTia.Framework
{
    public enum GhostScriptFillOrder
    {
        UNDEFINED,
        One,
        Two
    }
}
