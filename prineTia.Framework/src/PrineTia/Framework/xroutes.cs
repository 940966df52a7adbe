/*
 * Maps routes rows, each holding an id the database assigns, an enabled flag and two destination
 * Guids.
 */
using System;
using SQLite;

namespace prineTia.Framework
{
	[Table( "routes" )]
	public class xroutes
	{
		[PrimaryKey, AutoIncrement]
		public int route_id { get; set; }
		public bool enabled { get; set; }
		public Guid dst_prineTia_uid { get; set; }
		public Guid dst_device_uid { get; set; }
	}
}
