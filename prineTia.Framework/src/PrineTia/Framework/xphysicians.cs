/*
 * Maps physicians rows, whose id the database assigns; enabled is a plain bool column, so calling
 * code must do any filtering on it.
 */
using SQLite;

namespace prineTia.Framework
{
	[Table("physicians")]
	public class xphysicians
	{
		[PrimaryKey, AutoIncrement] public int physician_id { get; set; }
		public bool enabled { get; set; }
		public string physician_code { get; set; }
		public string physician_upin { get; set; }
		public string physician_fname { get; set; }
		public string physician_lname { get; set; }
		public string physician_mname { get; set; }
	}
}
