/*
 * One device-specific parameter of the install catalogue: how it is edited and, for choice and
 * yes/no parameters, the values to choose from.
 */
namespace prineTia.Framework
{
    public class quaritoParam
    {
        public eParamValueTypes valuetype;
        public string[] choices;
    }
}
