/*
 * Maps menu rows, and menu_parent and ordinal are plain ints with no constraint, so nesting and
 * sort order come from callers.
 */
using SQLite;

namespace prineTia.Framework
{
	[Table( "menu" )]
	public class xmenu
	{
		[PrimaryKey, AutoIncrement] public int menu_id { get; set; }
		public bool enabled { get; set; }
		public int ordinal { get; set; }
		public string menu_name { get; set; }
		public string menu_control_name { get; set; }
		public int menu_parent { get; set; }
		public string menu_type { get; set; }
	}
}
