/*
 * Defines the specimen type names as string constants, so callers compare against one shared
 * spelling.
 */
using System;

namespace prineTia.Translator.Pictus400
{
    public class PictusSpecimenType
    {
        public const String CSF = "CSF";
        public const String Plasma = "Plasma";
        public const String Serum = "Serum";
        public const String Urine = "Urine";
        public const String Other = "Other";
    }
}
