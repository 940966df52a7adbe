/*
 * Parsing phases; in None, lines with an unrecognised command are dropped.
 */
namespace prineTia.Translator.Emerald
{
    public enum xParseState { None, Calibration, Results }
}
