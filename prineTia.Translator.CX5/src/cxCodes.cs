/*
 * Holds a code and its flag as a pair of strings.
 */
namespace prineTia.Translator.CX5
{
    public class cxCodes
    {
        public string code;
        public string flag;
    }
}
