/*
 * The entity types 071 AccessII gives the sender (Module) and the recipient (Router: the engine's
 * routes decide) of its results; they are kvKey values, the type of those fields.
 */
namespace prineTia.Framework
{
    public static class eXlatorEntityType
    {
        public const kvKey Module = kvKey.Module;
        public const kvKey Router = kvKey.Router;
    }
}
