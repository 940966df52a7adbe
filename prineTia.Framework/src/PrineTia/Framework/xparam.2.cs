/*
 * Maps the same param table rows as xParam, without a declared constructor.
 */
using SQLite;

namespace prineTia.Framework
{
	[Table( "param" )]
	public class xparam
	{
		public string module_name { get; set; }
		public string name { get; set; }
		public string value { get; set; }
		public string description { get; set; }
	}
}
