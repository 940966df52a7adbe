/*
 * Maps outlog rows, and the database assigns log_id, while the caller sets the timestamp, both
 * Guids, the status and the blob.
 */
using System;
using SQLite;

namespace prineTia.Framework
{
	[Table( "outlog" )]
	public class xoutlog
	{
		[PrimaryKey, AutoIncrement] public int log_id { get; set; }
		public DateTime timestamp { get; set; }
		public Guid log_device_Uid { get; set; }
		public Guid log_msg_Uid { get; set; }
		public int log_status { get; set; }
		public string log_description { get; set; }
		public byte[] log_blob { get; set; }
	}
}
