/*
 * Records audit entries in three disk-backed lists: the message queue, the errors and the file
 * entries. Each list is stored under the configured database directory, with the module name as
 * its file prefix. Every Create method first calls RemoveOldest on its target list with the
 * caller's limit. It then builds an AuditQueEntry stamped with a new Guid and the local time and
 * appends it to that list. Message entries hold either a typed HL7 or ASTM storage object or plain
 * text, and StorageType tells which field holds the payload.
 */
using System;
using System.IO;

namespace prineTia.Framework
{
    public class AuditLog
    {
        public DiskBackedSyncList<AuditQueEntry> m_AuditQueue;
        public DiskBackedSyncList<AuditQueEntry> m_AuditError;
        public DiskBackedSyncList<AuditQueEntry> m_AuditFile;

        public AuditLog(ILogger m_log, string ModuleName)
        {
            // Each path joins DatabaseDir with ModuleName plus a fixed suffix, so two instances
            // built with the same module name open the same three files.
            m_AuditQueue = new DiskBackedSyncList<AuditQueEntry>(m_log, Path.Combine(ConfigDbBase<ConfigDb>.Instance.DatabaseDir, ModuleName + "-audit.db"));
            m_AuditError = new DiskBackedSyncList<AuditQueEntry>(m_log, Path.Combine(ConfigDbBase<ConfigDb>.Instance.DatabaseDir, ModuleName + "-auditerrors.db"));
            m_AuditFile = new DiskBackedSyncList<AuditQueEntry>(m_log, Path.Combine(ConfigDbBase<ConfigDb>.Instance.DatabaseDir, ModuleName + "-auditFile.db"));
        }

        /// <summary>
        /// The storage object is kept on the entry as passed in, and StorageType HL7 marks
        /// StorageHL7 as the field that holds the payload.
        /// </summary>
        public void CreateAuditQue(xHL7Storage storage_, string mrn_, string sampleid_, string patient_, int limit_)
        {
            // Trimming runs before the new entry is built and added, and it acts on the same list
            // that receives the entry.
            m_AuditQueue.RemoveOldest(limit_);
            AuditQueEntry aque =  new AuditQueEntry
            {
                MessageUid = Guid.NewGuid(),
                MedicalRecordNo = mrn_,
                SampleId = sampleid_,
                PatientName = patient_,
                Timestamp = DateTime.Now,
                ContainerXwmType = "HL7 Audit",
                Status = kvStatusCode.Complete,
            };
            aque.StorageType = AuditQueEntry.TypeStorage.HL7;
            aque.StorageHL7 = storage_;
            m_AuditQueue.Add(aque);
        }

        /// <summary>
        /// Mirrors the HL7 overload, but the payload goes into StorageAstm and StorageType is Astm.
        /// </summary>
        public void CreateAuditQue(xAstmStorage storage_, string mrn_, string sampleid_, string patient_, int limit_)
        {
            m_AuditQueue.RemoveOldest(limit_);
            AuditQueEntry aque = new AuditQueEntry
            {
                MessageUid = Guid.NewGuid(),
                MedicalRecordNo = mrn_,
                SampleId = sampleid_,
                PatientName = patient_,
                Timestamp = DateTime.Now,
                ContainerXwmType = "Astm Audit",
                Status = kvStatusCode.Complete,
            };
            aque.StorageType = AuditQueEntry.TypeStorage.Astm;
            aque.StorageAstm = storage_;
            m_AuditQueue.Add(aque);
        }

        public void CreateAuditQue(PacketBuffer pb_, string mrn_, string sampleid_, string patient_, int limit_)
        {
            // The whole buffer, from offset 0 through Length, is copied into a string before the
            // queue is trimmed or changed.
            string s = pb_.GetRangeCopyAsString(0, pb_.Length);
            m_AuditQueue.RemoveOldest(limit_);
            AuditQueEntry aque = new AuditQueEntry
            {
                MessageUid = Guid.NewGuid(),
                MedicalRecordNo = mrn_,
                SampleId = sampleid_,
                PatientName = patient_,
                Timestamp = DateTime.Now,
                ContainerXwmType = "Text Audit",
                Status = kvStatusCode.Complete,
            };
            aque.StorageType = AuditQueEntry.TypeStorage.Text;
            aque.MessageText = s;

            m_AuditQueue.Add(aque);
        }

        /// <summary>
        /// Error entries carry no record number, sample id or patient name, only the message text,
        /// with Status set to Error.
        /// </summary>
        public void CreateAuditError(string message_, int limit_)
        {
            m_AuditError.RemoveOldest(limit_);
            AuditQueEntry aque = new AuditQueEntry
            {
                MessageUid = Guid.NewGuid(),
                Timestamp = DateTime.Now,
                ContainerXwmType = "Audit Error",
                Status = kvStatusCode.Error,
            };
            
            aque.MessageText = message_;
            aque.StorageType = AuditQueEntry.TypeStorage.Text;

            m_AuditError.Add(aque);

        }

        /// <summary>
        /// These entries go to their own list, and apart from that only the ContainerXwmType "Audit
        /// File" sets them apart from error entries.
        /// </summary>
        public void CreateAuditFile(string message_, int limit_)
        {
            m_AuditFile.RemoveOldest(limit_);
            AuditQueEntry aque = new AuditQueEntry
            {
                MessageUid = Guid.NewGuid(),
                Timestamp = DateTime.Now,
                ContainerXwmType = "Audit File",
                Status = kvStatusCode.Error,
            };

            aque.MessageText = message_;
            aque.StorageType = AuditQueEntry.TypeStorage.Text;

            m_AuditFile.Add(aque);

        }
    }
}
