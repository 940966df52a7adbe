/*
 * Maps info rows, which have no primary key; Empty is one shared instance whose properties stay
 * null.
 */
using SQLite;

namespace prineTia.Framework
{
	[Table( "info" )]
	public class xemrInfo
	{
		public string name { get; set; }
		public string value { get; set; }
		public string description { get; set; }

		public xemrInfo() {}

		public static readonly xemrInfo Empty = new xemrInfo();
	}
}
