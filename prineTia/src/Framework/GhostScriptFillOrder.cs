/*
 * Names the fill order choices, with UNDEFINED as the zero default value.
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
