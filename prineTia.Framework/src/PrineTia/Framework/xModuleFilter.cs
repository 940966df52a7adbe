using System;
using SQLite;

namespace prineTia.Framework
{
    [Table("module_filter")]
    public class xModuleFilter
    {
        /// <summary>
        /// Single shared instance with every property at its default, such as false, null and
        /// Guid.Empty, for the "module_filter" row type.
        /// </summary>
        public static readonly xModuleFilter Empty = new xModuleFilter();
        public bool enabled { get; set; }
        public string dataserver_name { get; set; }
        public string module_name { get; set; }
        public string description { get; set; }
        public Guid   module_uid { get; set; }
    }
}
