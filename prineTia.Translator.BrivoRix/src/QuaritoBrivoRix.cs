/*
 * Rewrites decoded HL7 lab result storage for the health records side and answers device info
 * requests. Initialization sets the date-time format and builds the relationship, sex and race
 * cross-map dictionaries, each only when its parameter allows it. TranslateStorage sanitizes the
 * storage, then walks patients, orders, observation requests and results, changing each in place.
 * Device info replies are built from the module's own identity.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;
using prineTia.Framework;
namespace prineTia.Translator.BrivoRix
{
	public class QuaritoBrivoRix : xHl7TranslatorBase
	{
		public QuaritoBrivoRix(  // Constructor
			  xModule module_                    // The xModule object
			, xParamDictionary params_           // A list of parameter objects {"name":"value", ... }
			, IPluginActivator activator_        // A means to perform callbacks for system specific interogations
		) : base(module_, params_, activator_) { }  // Base class

		/// <summary>
		/// Each parameter defaults to "true", so a map is left unset only when its parameter is
		/// explicitly false; for example, race "AA" becomes "B" and sex "U" becomes "O".
		/// </summary>
		protected override void InitializeHl7Translator() {
			// Configure this class to avoid some built-in functionality.
			m_xHL7Impl.SetDateTimeFormat ("yyyyMMddHHmmss");

			// Cross map Referrer/Relationships
			if (m_params.ParamBool("xlate_relationship", "true"))
				m_mapRelationship = new xParamDictionary {
					{ "SEL","1" }, // Employee
					{ "SPO","2" }, // Spouse
					{ "OTH","5" }  // Other
				};
			// Cross map Sex.
			if (m_params.ParamBool("xlate_sex", "true"))
				m_mapSex = new xParamDictionary {
					{ "M","M" },
					{ "F","F" },
					{ "U","O" } // Indeterminate or other.
				};
			// Cross map Race.
			if (m_params.ParamBool("xlate_race", "true"))
				m_mapRace = new xParamDictionary {
					{ "AA","B" }, // African American
					{ "CA","C" }, // Caucasian
					{ "H","H" }, // Hispanic
					{ "NA","I" }, // Native American
					{ "O","O" }, // Other
					{ "AS","A" }, // Asian
					{ "U","U" }, // Didnt ask
					{ "PI","P" }  // Pacific Islander
				};
		}

		/////////////////////////////////////////////////////////////////////
		// This one overrides the default and handled the module info block.
		protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
		{
			// The reply is keyed by this module's uid and always reports the HL7_TRANSLATOR type,
			// whatever the request holds.
			xmDeviceInfoAvailable xm = new xmDeviceInfoAvailable(this.ModuleUid);
			xm.DevInfo = new DeviceInfo ();
			xm.DevInfo.DeviceUid = this.ModuleUid;
			xm.DevInfo.DeviceType = kvDeviceType.HL7_TRANSLATOR;
			xm.DevInfo.DeviceName = this.ModuleName;
			xm.DevInfo.DeviceDesc = m_module.description;
			return xm;
		}

		//////////////////////////////////////////////////////////
		// Update the decoded storage medium as desired.
		protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
		{
			try
			{
				SanitizeAll(storage_, false);
				foreach (xHL7Patient patient in storage_.Header.Patients)
				{
					// Both the internal and alternate patient IDs take the external ID, replacing
					// whatever the message carried.
					patient.f03_PatientIdInternal = patient.f02_PatientIdExternal;
					patient.f04_AlternatePatientID = patient.f02_PatientIdExternal;
					foreach (xHL7CommonOrderSegment order in patient.ORC)
					{
						order.f03_FillerOrderNumber = order.f02_PlacerOrderNumber;
						foreach (xHL7ObservationRequest request in order.OBR)
						{
							// The test code and name are copied into the alternate components
							// before the primary ones are cleared; reversing these steps would
							// leave the alternates empty.
							request.f04_TestId.c04_AltId = request.f04_TestId.c01_TestId;
							request.f04_TestId.c05_AltText = request.f04_TestId.c02_TestName;
							request.f04_TestId.c01_TestId = string.Empty;
							request.f04_TestId.c02_TestName = string.Empty;
							request.f04_TestId.c03_CodingSystem = string.Empty;
							request.f03_FillerOrderNumber = request.f02_PlacerOrderNumber;
							foreach (xHL7Result result in request.OBX)
							{
								result.f03_TestIds.c04_AltId = result.f03_TestIds.c01_TestId;
								result.f03_TestIds.c05_AltText = result.f03_TestIds.c02_TestName;
								result.f03_TestIds.c03_CodingSystem = string.Empty;
								result.f03_TestIds.c01_TestId = string.Empty;
								result.f03_TestIds.c02_TestName = string.Empty;
								// With the default "True", producer parts A, B, C, D, E, F, G
								// become "A - B - C D E F - G", and empty parts still leave their
								// separators.
								if (m_params.ParamBool("compress_observer", "True"))
								{
									xHL7ProducerInfo producer = new xHL7ProducerInfo(storage_);
									producer.c01_ID = result.f15_ProducerId.c01_ID + " - " + result.f15_ProducerId.c02_Name + " - "
										+ result.f15_ProducerId.c03_Address + " " + result.f15_ProducerId.c04_City + " "
										+ result.f15_ProducerId.c05_State + " " + result.f15_ProducerId.c06_Zip + " - "
										+ result.f15_ProducerId.c08_Phone;
									result.f15_ProducerId = producer;
								}
							}
						}
					}
					// The visit segment is dropped only after all of this patient's orders have
					// been processed.
					patient.PV1 = null;
				}
			}
			catch (Exception e) { storage_.ErrorList.Add ("Valririx Exception:\n" + e.Message); }
			// An exception stops all remaining patients, but the partly changed storage is still
			// returned, with the message in its error list.
			return storage_;
		}
	} // End of class QuaritoBrivoRix.
} // End of namespace prineTia.Translator.BrivoRix.
