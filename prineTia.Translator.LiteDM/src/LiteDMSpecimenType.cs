/*
 * Groups five specimen types as string constants, each a distinct single digit from 1 to 5.
 */
namespace prineTia.Translator.LiteDM
{
    public class LiteDMSpecimenType
    {
        public const string CSF = "4";
        public const string Plasma = "2";
        public const string Serum = "1";
        public const string Urine = "3";
        public const string Other = "5";
    }
}
