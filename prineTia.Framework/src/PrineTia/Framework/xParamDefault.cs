/*
 * Row type for the "param_default" table, storing every field as a string and declaring no primary
 * key.
 */
using SQLite;

namespace prineTia.Framework
{
    [Table("param_default")]
    public class xParamDefault
    {
        public string module_type { get; set; }
        public string module_subtype { get; set; }
        public string name { get; set; }
        public string value { get; set; }
        public string description { get; set; }
    }
}
