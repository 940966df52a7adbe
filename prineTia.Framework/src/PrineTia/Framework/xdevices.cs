/*
 * Maps one devices row, whose device_id the database assigns on insert while the caller sets both
 * Guid columns.
 */
using System;
using SQLite;

namespace prineTia.Framework
{
	[Table( "devices" )]
	public class xdevices
	{
		[PrimaryKey, AutoIncrement] public int device_id { get; set; }
		public Guid device_uid { get; set; }
		public Guid device_parent_uid { get; set; }
		public string device_name { get; set; }
		public string device_description { get; set; }
		public int device_type { get; set; }
	}
}
