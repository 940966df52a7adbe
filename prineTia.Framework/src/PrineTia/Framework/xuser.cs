/*
 * Maps user rows, whose user_id the database assigns; fullname is its own column and is not
 * computed from user_fname and user_lname, so callers must keep it in step.
 */
using SQLite;

namespace prineTia.Framework
{
	[Table( "user" )]
	public class xuser
	{
		[PrimaryKey, AutoIncrement] public int user_id { get; set; }
		public bool enabled { get; set; }
		public string user_code { get; set; }
		public string user_fname { get; set; }
		public string user_lname { get; set; }
		public string fullname { get; set; }
		public string login { get; set; }
		public string password { get; set; }
	}
}
