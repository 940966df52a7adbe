using SQLite;

namespace prineTia.Framework
{
    [Table("route")]
    public class xRoute
    {
        /// <summary>
        /// Shared default instance of the "route" row type, whose enabled is false and whose module
        /// names are null.
        /// </summary>
        public static readonly xRoute Empty = new xRoute();
        public bool   enabled           { get; set; }
        public string src_module_name   { get; set; }
        public string dst_module_name   { get; set; }
        public string description      { get; set; }
    }
}
