/*
 * Maps two tables: orderdata rows get an int key that the database assigns, but orders rows are
 * keyed by a Guid the caller must set before insert, because nothing generates it.
 */
using System;
using SQLite;

namespace prineTia.Framework
{
	[Table( "orderdata" )]
	public class xOrderData
	{
		[PrimaryKey,AutoIncrement] public int order_id { get; set; }
		public Guid order_uid { get; set; }
		public int order_patientid { get; set; }
		public string order_sampleid { get; set; }
		public string order_itc { get; set; }
		public string order_status { get; set; }
	}

	[Table( "orders" )]
	public class xorders
	{
		//database columns
		[PrimaryKey]
		public Guid uid { get; set; }
		public Guid source_device_uid { get; set; }
		public DateTime timestamp { get; set; }

		public string status { get; set; }
		public byte[] blob { get; set; }
	}
}
