/*
 * A row of the SQLite table HL7Rules: an id, a module name, a command, and two groups of segment,
 * field, component, subcomponent and value strings.
 */
using SQLite;

namespace prineTia.Framework
{
    [Table("HL7Rules")]
    public class xHl7Rules
    {
        /// <summary>
        /// The database assigns rule_id on insert, counting up.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int    rule_id       { get; set; }
        public string module_name   { get; set; }
        public string rule_command  { get; set; }
        public string rule_segment1 { get; set; }
        public string rule_field1   { get; set; }
        public string rule_comp1    { get; set; }
        public string rule_scomp1   { get; set; }
        public string rule_value1   { get; set; }
        public string rule_segment2 { get; set; }
        public string rule_field2   { get; set; }
        public string rule_comp2    { get; set; }
        public string rule_scomp2   { get; set; }
        public string rule_value2   { get; set; }
    }
}
