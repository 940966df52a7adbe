/*
 * Maps patient rows, and the database assigns patient_id on insert.
 */
using System;
using SQLite;

namespace prineTia.Framework
{
	[Table("patient")]
	public class xpatient
	{
		[PrimaryKey, AutoIncrement]
		public int patient_id { get; set; }

		/// <summary>
		/// When sqlite-net creates the table it builds a non-unique index here, so lookups by MRN
		/// are indexed but duplicate MRNs are allowed.
		/// </summary>
		[Indexed]
		public string patient_mrn { get; set; }

		public string patient_ssn { get; set; }
		public DateTime patient_dob { get; set; }
		public string patient_sex { get; set; }
		public string patient_maiden { get; set; }
		public string patient_lname { get; set; }
		public string patient_fname { get; set; }
		public string patient_initial { get; set; }
	}
}
