/*
 * Lets an object render itself as HL7 text; it takes the same ASTM instruction flags.
 */
namespace prineTia.Framework
{
    public interface xIHL7Serializable
    {
        string Serialize(eAstmSerializeInstructions instructions);
    }
}
