/*
 * A list of ASTM field items (test ids, physicians, ...) written as the repeats of one field.
 */
using System.Collections.Generic;
using System.Linq;

namespace prineTia.Framework;

public class xAstmSerializableList<T> : List<T> where T : xIAstmSerializable
{
    public string Serialize(char delimiter_, eAstmSerializeInstructions instructions_)
    {
        return string.Join(delimiter_.ToString(), this.Select(itm => itm.Serialize(instructions_)));
    }
}
