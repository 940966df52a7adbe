/*
 * Maps results rows, keyed by a Guid the caller supplies because uid has no AutoIncrement.
 */
using System;
using SQLite;

namespace prineTia.Framework
{
	[Table( "results" )]
	public class xresult
	{
		//database columns
		[PrimaryKey]
		public Guid uid { get; set; }
		public Guid source_device_uid { get; set; }
		public DateTime timestamp { get; set; }

		public string info { get; set; }
		public byte[] blob { get; set; }
	}
}
