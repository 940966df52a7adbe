/*
 * A list of HL7 values written as one field, its items joined by the given (repeat) delimiter.
 */
using System.Collections.Generic;
using System.Linq;

namespace prineTia.Framework
{
    public class xHL7SerializableList<T> : List<T> where T : xIHL7Serializable
    {
        public string Serialize(char delimiter_, eAstmSerializeInstructions instructions_)
        {
            return xUtil.JoinComponents(delimiter_, this.Select(itm => itm.Serialize(instructions_)).ToArray());
        }
    }
}
