/*
 * Declares seven sqlite-net row classes, and each Table attribute names the table its public
 * properties map to as columns. Every class has an int primary key marked AutoIncrement, so the
 * database assigns it on insert. No foreign keys or unique constraints are declared, so rows that
 * refer to each other by id or by code string are linked only by the calling code.
 */
using SQLite;

namespace prineTia.Framework
{
	[Table( "sysresults" )]
	public class xSysResults
	{

		[PrimaryKey, AutoIncrement]
		public int rs_id { get; set; }
		public string rs_code { get; set; }
		public string rs_name { get; set; }
		public int rs_type { get; set; }
		public int rs_dp { get; set; }
		public string rs_units { get; set; }
		public string rs_hostirc { get; set; }
		public int rs_hostorder { get; set; }
		public string rs_alpharangetext { get; set; }
	}

	[Table( "sysirc" )]
	public class xSysIRC
	{
		[PrimaryKey, AutoIncrement]
		public int irc_id { get; set; }
		public int irc_inst { get; set; }
		public string irc_rcode { get; set; }
		public string irc_irc { get; set; }
	}

	[Table( "systests" )]
	public class xSysTests
	{
		[PrimaryKey, AutoIncrement]
		public int ts_id { get; set; }
		public string ts_code { get; set; }
		public string ts_name { get; set; }
		public string ts_hostitc { get; set; }
	}

	[Table( "sysitc" )]
	public class xSysITC
	{
		[PrimaryKey, AutoIncrement]
		public int itc_id { get; set; }
		public int itc_inst { get; set; }
		public string itc_tcode { get; set; }
		public string itc_itc { get; set; }
	}

	[Table( "systesttoresult" )]
	public class xSysTestToResult
	{
		[PrimaryKey, AutoIncrement]
		public int tr_id { get; set; }
		/// <summary>
		/// Only the two code strings are stored, and nothing stops the same pair from being
		/// inserted twice.
		/// </summary>
		public string tr_tscode { get; set; }
		public string tr_rscode { get; set; }
	}
	[Table( "refrngnum" )]
	public class xRefRngNum
	{
		[PrimaryKey,AutoIncrement]
		public int rr_id { get; set; }
		public int rr_rsid { get; set; }
		/// <summary>
		/// These bounds are nullable, so a row can leave any age or value limit unset as null
		/// rather than zero.
		/// </summary>
		public int? rr_agelow { get; set; }
		public int? rr_agehigh { get; set; }
		public string rr_sex { get; set; }

		public decimal? rr_criticallow { get; set; }
		public decimal? rr_criticalhigh { get; set; }
		public decimal? rr_low { get; set; }
		public decimal? rr_high { get; set; }
		public int rr_species { get; set; }
	}

	[Table( "refrngalpha" )]
	public class xRefRngAlpha
	{
		[PrimaryKey,AutoIncrement]
		public int ar_id { get; set; }
		public int ar_rsid { get; set; }
		public string ar_value { get; set; }
		public string ar_flag { get; set; }
	}

}
