/*
 * Names the kind of parameter value, which decides the editing control shown for it.
 */
namespace prineTia.Framework
{
    public enum eParamValueTypes
    {
        tBool,     // Toggle button
        sChoice,   // Combobox
        tInt,      // Number updown
        mChoice,   // List box
        tText      // Textbox
    }
}
