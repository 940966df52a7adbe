/*
 * Adds an entry to an audit log, first dropping the oldest entries beyond the limit: an HL7
 * message with the patient it concerns, or a text (a file's content).
 */
using System;

namespace prineTia.Framework
{
    public static class CreateAudit
    {
        /// <summary>
        /// Records an HL7 message with the patient and sample it concerns. Trimming to limit_
        /// happens before the add, so the log ends with up to limit_ + 1 entries: with limit_ 100
        /// and 150 stored, the 50 oldest go, then the new one makes 101.
        /// </summary>
        public static void CreateAuditEntry(this DiskBackedSyncList<AuditQueEntry> queue_, xHL7Storage storage_, string containerType_,
            string mrn_, string sampleId_, string patientName_, int limit_, kvStatusCode status_)
        {
            queue_.RemoveOldest(limit_);
            var aque = new AuditQueEntry
            {
                MessageUid = Guid.NewGuid(),
                MedicalRecordNo = mrn_,
                SampleId = sampleId_,
                PatientName = patientName_,
                Timestamp = DateTime.Now,
                ContainerXwmType = containerType_,
                Status = status_,
                StorageType = AuditQueEntry.TypeStorage.HL7,
                StorageHL7 = storage_
            };
            // Add puts the entry in the list and writes it to the file under the list's lock.
            queue_.Add(aque);
        }

        /// <summary>
        /// The text variant leaves record number, sample id and patient name empty and sets no
        /// storage, so DQE_Serialize writes nothing after the type.
        /// </summary>
        public static void CreateAuditEntry(this DiskBackedSyncList<AuditQueEntry> queue_, string message_, string containerType_,
            int limit_, kvStatusCode status_)
        {
            queue_.RemoveOldest(limit_);
            var aque = new AuditQueEntry
            {
                MessageUid = Guid.NewGuid(),
                Timestamp = DateTime.Now,
                ContainerXwmType = containerType_,
                Status = status_,
                StorageType = AuditQueEntry.TypeStorage.Text,
                MessageText = message_
            };
            queue_.Add(aque);
        }
    }
}
