/*
 * Lets an object render itself as ASTM text shaped by instruction flags.
 */
namespace prineTia.Framework
{
    public interface xIAstmSerializable
    {
        string Serialize(eAstmSerializeInstructions instructions);
    }
}
