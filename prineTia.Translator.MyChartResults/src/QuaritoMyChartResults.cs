/*
 * Rewrites an inbound HL7 lab result message, held in an xHL7Storage, into the shape the receiving
 * portal accepts, and writes audit entries for messages and files. InitializeHl7Translator sets up
 * the code maps. TranslateStorage edits the storage in place and uses GuidToBigInteger to turn the
 * MSH-10 control id into a whole number. Any exception during translation becomes an ErrorList
 * entry, and edits made before it stay applied.
 */
using System;
using System.Numerics;
using System.Linq;

using prineTia.Framework;

namespace prineTia.Translator.MyChartResults
{
	public class QuaritoMyChartResults : xHl7TranslatorBase
	{
		public QuaritoMyChartResults(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
		{

		}

		protected override void InitializeHl7Translator()
		{
			m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss");

			// Each map is on unless its param is set to false, and when it is off its field is not
			// assigned here. Codes on the left translate to the right, so sex U becomes N.
			if( m_params.ParamBool("xlate_relationship", "true") )
				m_mapRelationship = new xParamDictionary() { {"SEL","1"}, {"SPO","2"}, {"OTH","5"} };

			if( m_params.ParamBool("xlate_sex", "true") )
				m_mapSex = new xParamDictionary() { {"M","M"}, {"F","F"}, {"U","N"} };

			if( m_params.ParamBool("xlate_race", "true") )
				m_mapRace = new xParamDictionary() { {"AA","B"}, {"CA","C"}, {"H","H"}, {"NA","I"}, {"O","O"}, {"AS","A"}, {"U","X"}, {"PI","P"} };
		}

		/// <summary>
		/// Reports this module as a trading partner, using its own uid, name and description.
		/// </summary>
		protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
		{
			var reply = new xmDeviceInfoAvailable(this.ModuleUid);
			reply.DevInfo = new DeviceInfo() { DeviceUid = this.ModuleUid, DeviceType = kvDeviceType.TradingPartner, DeviceName = this.ModuleName, DeviceDesc = m_module.description };
			return reply;
		}

		/*
		 *	Specific translator for an HL7 file being sent into Epic MyChart.
		 *	Files are being sent in by Lab instead of Hospital for this one.
		 */
		protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
		{
			try
			{
				SanitizeAll(storage_, false);

				// This runs first, so a control id that is not a Guid throws here and none of the
				// later edits are made.
				storage_.Header.f10_MessageControlId = GuidToBigInteger(storage_.Header.f10_MessageControlId).ToString();
				storage_.Header.f15_AcceptAckType = string.Empty; //clear out weird 'AL' char;
				storage_.Header.f16_ApplicationAckType = string.Empty; //clear out '24'

				// Delete the PV1 segment
				// We don't log Encounters in the Core, supplied by a seperate channel, everything in our testing did not have the PAT ID with lab orders
				storage_.Header.Patients[0].PV1 = null;
				
				//Add the LAB suffix to the OBR and ORC segments
				
				string fasting_value_ = string.Empty;
				
				// fasting_value_ ends up holding f19 of the last OBR visited, and that single
				// value is later written into every patient's account number.
				foreach( var orc in storage_.Header.Patients[0].ORC )
				{
					// With ^ as the component delimiter, placer number ORD1 becomes ORD1^LAB.
					orc.f02_PlacerOrderNumber = $"{orc.f02_PlacerOrderNumber}{storage_.ComponentDelimiter}LAB";
					orc.f03_FillerOrderNumber = $"{orc.f03_FillerOrderNumber}{storage_.ComponentDelimiter}LAB";

					foreach( var obr in orc.OBR )
					{
						obr.f02_PlacerOrderNumber = $"{obr.f02_PlacerOrderNumber}{storage_.ComponentDelimiter}LAB";
						obr.f03_FillerOrderNumber = $"{obr.f03_FillerOrderNumber}{storage_.ComponentDelimiter}LAB";
						
						fasting_value_ = obr.f19_Fasting;
					}
				}
				
				
				/*
				 * Getting information from the HL7's Patient Account Number, we are not running ADTs from the Lab, so we need this available.
				 * See www.hl7.org/special/Committees/Vocab/V26_section-2.21.1.htm 
				*/
				foreach( var patient in storage_.Header.Patients )
				{
					
					// With ^ as the delimiter, account 12345 and fasting Y, this yields
					// 12345^^^^^F^Y: five empty components, then F, then the fasting value.
					patient.f18_AccountNo = $"{patient.f18_AccountNo}{storage_.ComponentDelimiter}{storage_.ComponentDelimiter}{storage_.ComponentDelimiter}{storage_.ComponentDelimiter}{storage_.ComponentDelimiter}F{storage_.ComponentDelimiter}{fasting_value_}";

					foreach( var orc in patient.ORC )
					{
						foreach( var obr in orc.OBR )
						{
							foreach( var obx in obr.OBX )
							{
								// The check only runs when an OBX exists. The exception is caught
								// below, so patients already processed keep their edits.
								if( patient.ZPS.Count == 0 ) throw new Exception("requires a ZPS Segment!");
								obx.f15_ProducerId = new xHL7ProducerInfo(storage_) { c01_ID = patient.ZPS[0].f02_FacilityMnemonic };
							}
						}
					}
				}
			}
			catch( System.Exception e )
			{
			    // Errors are reported through ErrorList rather than rethrown, and the partly
			    // edited storage is still returned.
			    storage_.ErrorList.Add($"MyChartWriter Exception:\n{e.Message}");
			}

			return storage_;
		}
		
		protected override void CreateAnAuditEntry(xHL7Storage storage_, kvStatusCode status_)
		{
			// Needs at least one patient with at least one ORC. The audit records the patient id,
			// the first placer order number and a name in the form Last,First Initial.
			var patient = storage_.Header.Patients[0];

			string pNameS = $"{patient.f05_Patient.c01_LastName},{patient.f05_Patient.c02_FirstName} {patient.f05_Patient.c03_Initial}";
			string pIdS = patient.f03_PatientIdInternal;
			string varS = patient.ORC[0].f02_PlacerOrderNumber;

			CreateAudit.CreateAuditEntry(m_AuditQueue, storage_, "AuditQueEntry", pIdS, varS, pNameS, m_AuditLimit, status_);
		}

		protected override void CreateFileAuditEntry(string message_, kvStatusCode status_)
		{
			CreateAudit.CreateAuditEntry(m_AuditFile, message_, "File Audit", m_AuditLimit, status_);
		}

		/*
		 * Epic does not accept the MessageControlID in the HL7 Message header in MSH.10, it has to be a Whole Integer
		 * We take the .NET Framework Guid, convert it to a 128 bit Big Integer for consistency reasons, and then print to an unsigned string.
		 */
		private BigInteger GuidToBigInteger(string s)
		{
			BigInteger tempID = 0;

			try
			{
				Guid guid = Guid.Parse(s);
				byte[] bytes = guid.ToByteArray();
					int len = bytes.Count();

					foreach (byte b in bytes)
					{
						// Reads the 16 bytes from ToByteArray as a big-endian number: the first
						// byte is multiplied by 256^15 and the last by 1, so bytes ending 01 02
						// contribute 258. Bytes are unsigned, so the result lies between 0 and
						// 2^128-1.
						tempID += b * BigInteger.Pow(256, --len);
					}
			}
			catch (Exception e)
			{

				// Parse failures are rethrown with the original message prefixed by "Likely", and
				// TranslateStorage catches them.
				throw new Exception($"Likely {e.Message}");
			}

			return tempID;
		}
	}
}
