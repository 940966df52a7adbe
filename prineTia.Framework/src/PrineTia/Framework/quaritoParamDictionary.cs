/*
 * The device-specific parameters a module may have (from the install catalogue's iparam rows), by
 * name; valuetypes holds the iparam.value_type names in the order of eParamValueTypes.
 */
using System;
using System.Collections.Generic;

namespace prineTia.Framework
{
    public class quaritoParamDictionary : Dictionary<string, quaritoParam>
    {
        public string[] valuetypes = Enum.GetNames(typeof(eParamValueTypes));
    }
}
