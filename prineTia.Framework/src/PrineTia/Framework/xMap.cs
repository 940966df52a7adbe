/*
 * Row type for the "map" table, with each property stored in a column of the same name. map_id is
 * the primary key, and the database assigns it on insert.
 */
using SQLite;

namespace prineTia.Framework
{
    [Table("map")]
    public class xMap
    {
        [PrimaryKey, AutoIncrement]
        public int    map_id            { get; set; }
        public bool   enabled           { get; set; }
        public string module_name       { get; set; }
        public string map_type          { get; set; }
        public string src_code          { get; set; }
        public string dst_code          { get; set; }
        public string dst_description   { get; set; }
        public string dst_units         { get; set; }
    }
}
