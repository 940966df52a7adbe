/*
 * String constants naming specimen categories for the Liaison translator, with Ratio and Other as
 * extra values besides the fluid and sample-site names; none of the shown code reads them.
 */
namespace prineTia.Translator.Liaison
{
    public class LiaisonSpecimenType
    {
        public const string Amniotic = "Amniotic";
        public const string Blood = "Blood";
        public const string Cervical = "Cervical";
        public const string CSF = "CSF";
        public const string Plasma = "Plasma";
        public const string Saliva = "Saliva";
        public const string Serum = "Serum";
        public const string Synovial = "Synovial";
        public const string Urethral = "Urethral";
        public const string Urine = "Urine";

        public const string Ratio = "Ratio";
        public const string Other = "Other";

    }
}
