/*
 * sqlite-net row of the info table: one named engine setting with its value and description.
 */
using SQLite;

namespace prineTia.Framework
{
    [Table( "info" )]
    public class xInfo
    {
        public string name { get; set; }
        public string value { get; set; }
        public string description { get; set; }
        
        public xInfo() {}

        public static readonly xInfo Empty = new xInfo();
    }
}
