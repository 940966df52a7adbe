/*
 * sqlite-net row of the module table. ConfigDb fills it from queries and writes it through this
 * mapping or positional SQL.
 */
using System;
using SQLite;

namespace prineTia.Framework
{
    [Table( "module" )]
    public class xModule 
    {
        public bool   enabled             { get; set; }
        public int    ordinal             { get; set; }
        public string module_type         { get; set; }
        public string module_subtype      { get; set; }
        public string module_name         { get; set; }
        public string parent_module_name  { get; set; }
        public string image_name          { get; set; }
        public string ui_image_name       { get; set; }
        public string ui_display_name     { get; set; }
        public string description        { get; set; }
        public Guid   module_uid          { get; set; }

        public xModule() {}

        /// <summary>
        /// Shared instance holding defaults: null strings, false, zero and Guid.Empty.
        /// </summary>
        public static readonly xModule Empty = new xModule();
    }
}
