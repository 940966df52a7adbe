/*
 * PID segment (one patient) with the segments that follow it up to the next PID: comments (NTE),
 * the visit (PV1), the orders (ORC with their OBR, OBR with their NTE and OBX, OBX with their NTE),
 * requests without an ORC, and ZPS segments. Other segments of the group are skipped.
 */
using System;
using System.Collections.Generic;

namespace prineTia.Framework {

    /// <summary>
    /// One PID segment plus the group of segments that follow it. Deserialize can read the PID
    /// alone or the whole group up to the next PID, routing each child into the patient, its
    /// orders, their requests or their results. Serialize writes the group back in a fixed order.
    /// </summary>
    public class xHL7Patient : xHL7RecordBase {
        public const string id = "PID";
        /// <summary>
        /// The set id defaults to 1 and is put back to 1 when field 1 is not an integer.
        /// </summary>
        public int f01_SequenceNr = 1;
        public string f02_PatientIdExternal = string.Empty;
        public string f03_PatientIdInternal = string.Empty;
        public string f04_AlternatePatientID = string.Empty;
        public xHL7PatientInfo f05_Patient;
        public xHL7PatientInfo f06_MothersMaiden;
        public DateTimeOffset f07_DOB = new DateTimeOffset();
        public string f08_sex = string.Empty;
        public string f10_Race = string.Empty;
        public string f18_AccountNo = string.Empty;
        public string f19_SSN = string.Empty;

        /// <summary>
        /// Comments that come after the PID and before any request. Later comments go to the
        /// current request or result instead.
        /// </summary>
        public List<xHL7Comment> NTE = new List<xHL7Comment>();
        /// <summary>
        /// Null until a PV1 is read, and Serialize writes it only when it is set. A second PV1 in
        /// the same group replaces the first.
        /// </summary>
        public xHL7Visit PV1;
        public List<xHL7CommonOrderSegment> ORC = new List<xHL7CommonOrderSegment>();
        /// <summary>
        /// Requests that no ORC precedes.
        /// </summary>
        public List<xHL7ObservationRequest> OBR = new List<xHL7ObservationRequest>();
        /// <summary>
        /// Every ZPS segment in the group is collected here, wherever it appears relative to the
        /// orders.
        /// </summary>
        public List<xHL7ZPS> ZPS = new List<xHL7ZPS>();

        public xHL7Patient(xHL7Storage storage_) : base(storage_) {
            f05_Patient = new xHL7PatientInfo(storage_);
            f06_MothersMaiden = new xHL7PatientInfo(storage_);
        }

        /// <summary>
        /// Writes the PID, then its comments, the visit, the ORC groups, the requests without an
        /// ORC and finally the ZPS segments, so ZPS segments always come last in the output.
        /// </summary>
        public PacketBuffer Serialize(PacketBuffer pb_) {
            // Positions 9 and 11 to 17 are written empty so that the account number and the SSN
            // land at PID-18 and PID-19.
            WriteSegment(pb_, id, xUtil.JoinComponents(TrimBlankFields, Storage.FieldDelimiter,
                f01_SequenceNr.ToString(),
                f02_PatientIdExternal,
                f03_PatientIdInternal,
                f04_AlternatePatientID,
                f05_Patient.Serialize(),
                f06_MothersMaiden.Serialize(),
                f07_DOB.Serialize(Storage.DateTimeFormat),
                f08_sex,
                string.Empty,
                f10_Race,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                f18_AccountNo,
                f19_SSN
                ));

            foreach (var nte in NTE)
                nte.Serialize(pb_);
            if (PV1 != null)
                PV1.Serialize(pb_);
            foreach (var orc in ORC)
                orc.Serialize(pb_);
            foreach (var obr in OBR)
                obr.Serialize(pb_);
            foreach (var zps in ZPS)
                zps.Serialize(pb_);
            return pb_;
        }

        /// <summary>
        /// When fReadChildren_ is false, only the PID fields are read and the buffer is left at the
        /// next segment.
        /// </summary>
        public bool Deserialize(PacketBuffer pb_, bool fReadChildren_) {
            try {
                if (!ReadSegmentId(pb_, id))
                    return false;

                var f_ = pb_.NextHL7Field(Storage);
                if (!Int32.TryParse(f_.Contents, out f01_SequenceNr))
                    f01_SequenceNr = 1;
                f02_PatientIdExternal = pb_.NextHL7Field(Storage).Contents;
                f03_PatientIdInternal = pb_.NextHL7Field(Storage).Contents;
                f04_AlternatePatientID = pb_.NextHL7Field(Storage).Contents;
                f05_Patient.Deserialize(pb_.NextHL7Field(Storage));
                f06_MothersMaiden.Deserialize(pb_.NextHL7Field(Storage));
                DateTimeOffsetExtensions.ParseInternal(pb_.NextHL7Field(Storage).Contents, out f07_DOB);
                f08_sex = pb_.NextHL7Field(Storage).Contents;
                // Field 9 is read only to move on to the race in field 10.
                f_ = pb_.NextHL7Field(Storage);
                f10_Race = pb_.NextHL7Field(Storage).Contents;
                // This loop advances seven fields (11 to 17) to reach the account number in field
                // 18.
                for (int nr = 11; nr <= 17; nr++)
                    f_ = pb_.NextHL7Field(Storage);
                f18_AccountNo = pb_.NextHL7Field(Storage).Contents;
                f19_SSN = pb_.NextHL7Field(Storage).Contents;
                pb_.ConsumeRecord(Storage);

                if (!fReadChildren_)
                    return true;

                // These variables track the most recent ORC, OBR and OBX. For example, in PID,
                // NTE, ORC, OBR, NTE, OBX, NTE the first comment goes to the patient, the second
                // to the OBR (no OBX has been read yet) and the third to the OBX.
                xHL7CommonOrderSegment orc = null;
                xHL7ObservationRequest obr = null;
                xHL7Result obx = null;

                // Whitespace between segments is skipped before each peek, so the three-character
                // id is read from the start of the segment.
                pb_.ConsumeWhitespace();
                while (!pb_.AtEndOfStream) {
                    // Only peeks, so each child's Deserialize can check and consume the id itself.
                    var segType = pb_.PeekString(3);
                    // A new PID ends this group. The buffer is left at it so the caller can read
                    // the next patient.
                    if (segType == id)
                        break;

                    switch (segType) {
                        case xHL7Comment.id:
                            var nte = new xHL7Comment(Storage);
                            // A child that fails to parse ends the whole read with false. Items
                            // already added to the lists stay there.
                            if (!nte.Deserialize(pb_)) {
                                Storage.ErrorList.Add("Unable to parse Comment record");
                                return false;
                            }
                            if (obx != null)
                                obx.NTE.Add(nte);
                            else if (obr != null)
                                obr.NTE.Add(nte);
                            else
                                NTE.Add(nte);
                            break;

                        case xHL7Visit.id:
                            PV1 = new xHL7Visit(Storage);
                            if (!PV1.Deserialize(pb_)) {
                                Storage.ErrorList.Add("Unable to parse PV1 Segment");
                                return false;
                            }
                            break;

                        case xHL7CommonOrderSegment.id:
                            orc = new xHL7CommonOrderSegment(Storage);
                            if (!orc.Deserialize(pb_)) {
                                Storage.ErrorList.Add("Unable to parse ORC Segment");
                                return false;
                            }
                            ORC.Add(orc);
                            // A new order clears the current request and result, so the comments
                            // and results that follow cannot attach to the previous order.
                            obr = null;
                            obx = null;
                            break;

                        case xHL7ObservationRequest.id:
                            obr = new xHL7ObservationRequest(Storage);
                            if (!obr.Deserialize(pb_)) {
                                Storage.ErrorList.Add("Unable to parse OBR Segment");
                                return false;
                            }
                            // A request joins the current order when one has been read, and the
                            // patient's own list otherwise. Once an ORC has been seen, every later
                            // OBR goes under the latest ORC.
                            if (orc != null)
                                orc.OBR.Add(obr);
                            else
                                OBR.Add(obr);
                            // Clearing the result makes the comments that follow attach to this
                            // request until an OBX arrives.
                            obx = null;
                            break;

                        case xHL7Result.id:
                            if (obr == null) {
                                // A result outside any request has no place in the model.
                                pb_.ConsumeRecord(Storage);
                                break;
                            }
                            obx = new xHL7Result(Storage);
                            if (!obx.Deserialize(pb_)) {
                                Storage.ErrorList.Add("Unable to parse OBX Segment");
                                return false;
                            }
                            // This result stays current, so the comments after it attach to it
                            // until the next OBX, OBR or ORC.
                            obr.OBX.Add(obx);
                            break;

                        case xHL7ZPS.id:
                            var zps = new xHL7ZPS(Storage);
                            if (!zps.Deserialize(pb_)) {
                                Storage.ErrorList.Add("Unable to parse ZPS Segment");
                                return false;
                            }
                            ZPS.Add(zps);
                            break;

                        default:
                            // A segment with any other id is skipped whole and leaves the current
                            // order, request and result unchanged.
                            pb_.ConsumeRecord(Storage);
                            break;
                    }
                    pb_.ConsumeWhitespace();
                }
                // Reaching the end of the stream also ends the group successfully.
                return true;
            }
            catch (Exception e) {
                // An exception becomes an error-list entry and a false return. Whatever was read
                // before it stays in the lists.
                Storage.ErrorList.Add("Exception: " + e.Message);
                return false;
            }
        }
    }
}
