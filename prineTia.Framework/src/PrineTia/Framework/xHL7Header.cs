/*
 * Writes and reads an MSH message header together with the segments that follow it, acting as the
 * root of a parsed message. Deserialize first reads the delimiter characters from the MSH segment
 * into the shared Storage, so every later field read, in this record and in the child records,
 * splits on the delimiters the message declared. When asked, it then walks the rest of the buffer,
 * hands each recognised segment to its own record class and skips the rest. Serialize does the
 * reverse, writing MSH and then the attached segments in one of two fixed orders chosen by
 * fMessageProfileId.
 */
using System;
using System.Collections.Generic;

namespace prineTia.Framework {

    public class xHL7Header : xHL7RecordBase
    {
        public const string id = "MSH";
        public DateTimeOffset f07_Timestamp = new DateTimeOffset();
        public xHL7DH f03_SendingApplication;
        public xHL7DH f04_SendingFacility;
        public xHL7DH f05_ReceivingApplication;
        public xHL7DH f06_ReceivingFacility;
        public string f09_MessageType;
        public string f10_MessageControlId;
        /// <summary>
        /// These defaults for the processing, version and acknowledgement fields apply only until
        /// Deserialize replaces them with the message's text.
        /// </summary>
        public string f11_ProcessingId = "P";
        public string f12_VersionId = "2.3";
        public string f15_AcceptAckType = "NE";
        public string f16_ApplicationAckType = "NE";
        public string f18_CharacterSet = string.Empty;
        public string f21_MessageProfileIdentifier = string.Empty;
        /// <summary>
        /// When true, Serialize writes field 21 and the Patients, MSA, ERR, QAK, QRD, QRF, DSP, DSC
        /// order. When false, it stops at field 20 and writes MSA, QAK, QPD, SPM and then Patients.
        /// Deserialize never changes it.
        /// </summary>
        public bool fMessageProfileId = true;

        /// <summary>
        /// These are single-instance segments: null means absent, and an absent segment is not
        /// written. When a message repeats one of them, Deserialize keeps only the last.
        /// </summary>
        public xHL7MSA MSA_Segment;
        public xHL7ERR ERR_Segment;
        public xHL7QAK QAK_Segment;
        public xHL7QRD QRD_Segment;
        public xHL7QRF QRF_Segment;
        public xHL7QPD QPD_Segment;
        public xHL7RCP RCP_Segment;
        public xHL7SPM SPM_Segment;
        public xHL7DSC Dsc;

        /// <summary>
        /// Deserialize fills these lists in arrival order and never clears them, so a second
        /// Deserialize on the same instance appends to the earlier results.
        /// </summary>
        public List<xHL7Patient> Patients = new List<xHL7Patient>();
        public List<xHL7DSP> Dsp = new List<xHL7DSP>();
        /// <summary>
        /// Only the four application and facility composites are created here. All segment fields
        /// start null and must be assigned before Serialize will emit them.
        /// </summary>
        public xHL7Header(xHL7Storage storage_) : base(storage_)
        {
            f03_SendingApplication = new xHL7DH(storage_);
            f04_SendingFacility = new xHL7DH(storage_);
            f05_ReceivingApplication = new xHL7DH(storage_);
            f06_ReceivingFacility = new xHL7DH(storage_);
        }
        public PacketBuffer Serialize(PacketBuffer pb_)
        {
            pb_.WriteString(id);
            // MSH-1 and MSH-2 are written raw right after the id as five delimiter characters,
            // each cast to a byte, with no field delimiters between them. Deserialize reads them
            // back in this same order.
            pb_.Write(new byte[] { (byte)Storage.FieldDelimiter,
                (byte)Storage.ComponentDelimiter,
                (byte)Storage.RepeatDelimiter,
                (byte)Storage.EscapeDelimiter,
                (byte)Storage.SubComponentDelimiter,
            });
            // This extra field delimiter closes the delimiter block, so the next value written is
            // field 3.
            pb_.Write((byte)Storage.FieldDelimiter);
            if (fMessageProfileId) {
                // Positions 8, 13, 14, 17, 19 and 20 are written empty to keep the modelled fields
                // at their numbers, and the header's own TrimBlankFields flag applies here.
                pb_.WriteString(xUtil.JoinComponents(TrimBlankFields, Storage.FieldDelimiter,
                   f03_SendingApplication.Serialize(),
                   f04_SendingFacility.Serialize(),
                   f05_ReceivingApplication.Serialize(),
                   f06_ReceivingFacility.Serialize(),
                   f07_Timestamp.Serialize(Storage.DateTimeFormat),
                   string.Empty,
                   f09_MessageType,
                   f10_MessageControlId,
                   f11_ProcessingId,
                   f12_VersionId,
                   string.Empty,
                   string.Empty,
                   f15_AcceptAckType,
                   f16_ApplicationAckType,
                   string.Empty,
                   f18_CharacterSet,
                   string.Empty,
                   string.Empty,
                   f21_MessageProfileIdentifier
               ));
            } else {
                pb_.WriteString(xUtil.JoinComponents(TrimBlankFields, Storage.FieldDelimiter,
                   f03_SendingApplication.Serialize(),
                   f04_SendingFacility.Serialize(),
                   f05_ReceivingApplication.Serialize(),
                   f06_ReceivingFacility.Serialize(),
                   f07_Timestamp.Serialize(Storage.DateTimeFormat),
                   string.Empty,
                   f09_MessageType,
                   f10_MessageControlId,
                   f11_ProcessingId,
                   f12_VersionId,
                   string.Empty,
                   string.Empty,
                   f15_AcceptAckType,
                   f16_ApplicationAckType,
                   string.Empty,
                   f18_CharacterSet,
                   string.Empty,
                   string.Empty
               ));
            }
            // The MSH segment is terminated before any child segment is appended.
            pb_.Write(Storage.RecordDelimiter);
            if (Storage.RecordDelimiter1 != 0) pb_.Write(Storage.RecordDelimiter1);


            // Child segments are written in a fixed order, whatever order they were read in.
            if (fMessageProfileId) {
                if (Patients.Count != 0) {
                    foreach (var pi in Patients)
                        pi.Serialize(pb_);
                }
                if (MSA_Segment != null)
                    MSA_Segment.Serialize(pb_);
                if (ERR_Segment != null)
                    ERR_Segment.Serialize(pb_);
                if (QAK_Segment != null)
                    QAK_Segment.Serialize(pb_);
                if (QRD_Segment != null)
                    QRD_Segment.Serialize(pb_);
                if (QRF_Segment != null)
                    QRF_Segment.Serialize(pb_);
                if (Dsp.Count != 0) {
                    foreach (var dsp in Dsp)
                        dsp.Serialize(pb_);
                }
                if (Dsc != null)
                    Dsc.Serialize(pb_);

            } else { 
                if (MSA_Segment != null)
                    MSA_Segment.Serialize(pb_);
                if (QAK_Segment != null)
                    QAK_Segment.Serialize(pb_);
                if (QPD_Segment != null)
                    QPD_Segment.Serialize(pb_);
                if (SPM_Segment != null)
                    SPM_Segment.Serialize(pb_);
                if (Patients.Count != 0) {
                    foreach (var pi in Patients)
                        pi.Serialize(pb_);
                }
            }
            return pb_;
        }

        public bool Deserialize(PacketBuffer pb_, bool fReadChildren_) {
            try {
                pb_.ConsumeWhitespace();

                var segType = pb_.PeekString(3);
                if (segType != id) {
                    Storage.ErrorList.Add(string.Format("Expected record id '{0}', read '{1}'", id, segType));
                    return false;
                }
                segType = pb_.ReadStringWithLen(3);

                // These five reads overwrite the delimiters on the shared Storage, so they must
                // come before every NextHL7Field call. A message that uses other delimiters is
                // then parsed, and later re-serialized through the same storage, with its own.
                Storage.FieldDelimiter = pb_.ReadChar();
                Storage.ComponentDelimiter = pb_.ReadChar();
                Storage.RepeatDelimiter = pb_.ReadChar();
                Storage.EscapeDelimiter = pb_.ReadChar();
                Storage.SubComponentDelimiter = pb_.ReadChar();

                // One field delimiter may follow the five delimiter characters; skipping it makes
                // the first field read MSH-3.
                if (pb_.PeekByte() == Storage.FieldDelimiter) 
                    pb_.ReadByte();

                f03_SendingApplication.Deserialize(pb_.NextHL7Field(Storage));
                f04_SendingFacility.Deserialize(pb_.NextHL7Field(Storage));
                f05_ReceivingApplication.Deserialize(pb_.NextHL7Field(Storage));
                f06_ReceivingFacility.Deserialize(pb_.NextHL7Field(Storage));

                var f_ = pb_.NextHL7Field(Storage);
                DateTimeOffsetExtensions.ParseInternal(f_.Contents, out f07_Timestamp);

                // Fields 8, 13, 14, 17, 19 and 20 are read and dropped to keep the positional
                // reads aligned with the field numbers.
                f_ = pb_.NextHL7Field(Storage);
                f09_MessageType = pb_.NextHL7Field(Storage).Contents;
                f10_MessageControlId = pb_.NextHL7Field(Storage).Contents;
                f11_ProcessingId = pb_.NextHL7Field(Storage).Contents;
                f12_VersionId = pb_.NextHL7Field(Storage).Contents;

                f_ = pb_.NextHL7Field(Storage);
                f_ = pb_.NextHL7Field(Storage);

                f15_AcceptAckType = pb_.NextHL7Field(Storage).Contents;
                f16_ApplicationAckType = pb_.NextHL7Field(Storage).Contents;

                f_ = pb_.NextHL7Field(Storage);
                f18_CharacterSet = pb_.NextHL7Field(Storage).Contents;

                f_ = pb_.NextHL7Field(Storage);
                f_ = pb_.NextHL7Field(Storage);

                f21_MessageProfileIdentifier = pb_.NextHL7Field(Storage).Contents;

                // Discards anything after field 21 up to the end of the MSH record.
                pb_.ConsumeRecord(Storage);

                // With fReadChildren_ false, only the MSH record is read, and success does not
                // depend on any following segment.
                if (!fReadChildren_)
                    return true;

                pb_.ConsumeWhitespace();

                // A header followed by nothing but whitespace is rejected.
                if (pb_.AtEndOfStream) {
                    Storage.ErrorList.Add("MSH Received with no Segments");
                    return false;
                }
                bool fSuccess = false;
                // Dispatch is on the first three characters of each segment. After a record is
                // read, ConsumeWhitespace brings the next segment id to the front for the next
                // peek.
                while (!pb_.AtEndOfStream) {
                    segType = pb_.PeekString(3);
                    if (pb_.PeekString(3) == "NTE") {
                        // The NTE record is parsed to move past it; the comment object is not
                        // stored on the header.
                        var cmnt = new xHL7Comment(Storage);
                        if (!cmnt.Deserialize(pb_)) {
                            Storage.ErrorList.Add("Unable to parse Comment record");
                            return false;
                        }
                        fSuccess = true;
                        pb_.ConsumeWhitespace();
                    }
                    else if (pb_.PeekString(3) == "MSA") {
                        MSA_Segment = new xHL7MSA(Storage);
                        if (!MSA_Segment.Deserialize(pb_)) {
                            Storage.ErrorList.Add("Unable to parse MSA Segment");
                            return false;
                        }
                        fSuccess = true;
                        pb_.ConsumeWhitespace();
                    }
                    else if (pb_.PeekString(3) == "ERR") {
                        ERR_Segment = new xHL7ERR(Storage);
                        if (!ERR_Segment.Deserialize(pb_)) {
                            Storage.ErrorList.Add("Unable to parse ERR Segment");
                            return false;
                        }
                        fSuccess = true;
                        pb_.ConsumeWhitespace();
                    }
                    else if (pb_.PeekString(3) == "QAK") {
                        QAK_Segment = new xHL7QAK(Storage);
                        if (!QAK_Segment.Deserialize(pb_)) {
                            Storage.ErrorList.Add("Unable to parse QAK Segment");
                            return false;
                        }
                        fSuccess = true;
                        pb_.ConsumeWhitespace();
                    }
                    else if (pb_.PeekString(3) == "QRD") {
                        QRD_Segment = new xHL7QRD(Storage);
                        if (!QRD_Segment.Deserialize(pb_)) {
                            Storage.ErrorList.Add("Unable to parse QRD Segment");
                            return false;
                        }
                        fSuccess = true;
                        pb_.ConsumeWhitespace();
                    }
                    else if (pb_.PeekString(3) == "QRF") {
                        QRF_Segment = new xHL7QRF(Storage);
                        if (!QRF_Segment.Deserialize(pb_)) {
                            Storage.ErrorList.Add("Unable to parse QRF Segment");
                            return false;
                        }
                        fSuccess = true;
                        pb_.ConsumeWhitespace();
                    }
                    else if (segType == "DSP") {
                        // Consecutive DSP records are read in one inner loop. A later DSP run that
                        // is not adjacent enters this branch again and also appends to Dsp.
                        while (pb_.PeekString(3) == "DSP") {
                            var dsp = new xHL7DSP(Storage);
                            if (!dsp.Deserialize(pb_)) {
                                Storage.ErrorList.Add("Unable to parse DSP record");
                                return false;
                            }
                            pb_.ConsumeWhitespace();
                            Dsp.Add(dsp);
                        }
                        fSuccess = true;
                    }
                    else if (pb_.PeekString(3) == "DSC") {
                        Dsc = new xHL7DSC(Storage);
                        if (!Dsc.Deserialize(pb_)) {
                            Storage.ErrorList.Add("Unable to parse DSC Segment");
                            return false;
                        }
                        fSuccess = true;
                        pb_.ConsumeWhitespace();
                    }
                    else if (segType == "PID") {
                        // Consecutive PID records are collected the same way, and fReadChildren_
                        // is passed on to each patient's Deserialize.
                        while (pb_.PeekString(3) == "PID") {
                            var pt = new xHL7Patient(Storage);
                            if (!pt.Deserialize(pb_, fReadChildren_)) {
                                Storage.ErrorList.Add("Unable to parse Patient record");
                                return false;
                            }
                            pb_.ConsumeWhitespace();
                            Patients.Add(pt);
                        }
                        fSuccess = true;
                    } else
                       pb_.ConsumeRecord(Storage);
                }
                // Unrecognised segments were skipped whole without setting fSuccess, so at least
                // one known segment must appear. For example, MSH followed only by an unknown
                // segment ends in the error below.
                if (fSuccess)
                    return true;
                Storage.ErrorList.Add("No valid HL7 Segments follow the MSH Segment");
                return false;
            }
            catch (Exception e) {
                // Exceptions from field reads or child records end here; segments and patients
                // stored before the failure remain on the header.
                Storage.ErrorList.Add("Exception: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Copies only the MSH field values listed; f18_CharacterSet, f21_MessageProfileIdentifier,
        /// fMessageProfileId, every segment and both lists keep the new instance's defaults. The
        /// four composites are assigned by reference, so the clone shares them, and the ones its
        /// constructor built are dropped.
        /// </summary>
        public xHL7Header Clone(xHL7Storage storage) {
            var item = new xHL7Header(storage) {
                f03_SendingApplication = f03_SendingApplication,
                f04_SendingFacility = f04_SendingFacility,
                f05_ReceivingApplication = f05_ReceivingApplication,
                f06_ReceivingFacility = f06_ReceivingFacility,
                f07_Timestamp = f07_Timestamp,
                f09_MessageType = f09_MessageType,
                f10_MessageControlId = f10_MessageControlId,
                f11_ProcessingId = f11_ProcessingId,
                f12_VersionId = f12_VersionId,
                f15_AcceptAckType = f15_AcceptAckType,
                f16_ApplicationAckType = f16_ApplicationAckType
            };
            return item;
        }
    }
}
