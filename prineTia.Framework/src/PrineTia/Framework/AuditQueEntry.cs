/*
 * One entry of an audit log (<module>-audit.db, -auditerrors.db, -auditFile.db): who and what the
 * message was about (record number, sample id, patient name) and the message itself, as an HL7 or
 * ASTM storage or as text. 085 ViewLogs reads these files.
 */
using System;

namespace prineTia.Framework
{
    public class AuditQueEntry : IDiskQueueEntry
    {
        public enum TypeStorage
        {
            Text = 0,
            HL7 = 1,
            Astm = 2,

            // 085 ViewLogs
            storageText = Text,
            storageMessage = HL7,
            storageAstm = Astm,
            // 053 Pictus
            ASTM = Astm,
        }

        // IDiskQueueEntry Interface Members.
        public Guid MessageUid { get => ((IDiskQueueEntry)this).DQE_EntryUid; set => ((IDiskQueueEntry)this).DQE_EntryUid = value; }
        public DateTime Timestamp { get => ((IDiskQueueEntry)this).DQE_Timestamp; set => ((IDiskQueueEntry)this).DQE_Timestamp = value; }
        public kvStatusCode Status { get => ((IDiskQueueEntry)this).DQE_Status; set => ((IDiskQueueEntry)this).DQE_Status = value; }
        // Instance Members.
        public string ContainerXwmType { get; set; }
        public string MedicalRecordNo { get; set; } = string.Empty;
        public string SampleId { get; set; } = string.Empty;
        public string PatientName { get; set; } = string.Empty;
        public string MessageText { get; set; } = string.Empty;
        public TypeStorage StorageType { get; set; }
        public xHL7Storage StorageHL7 { get; set; }
        public xAstmStorage StorageAstm { get; set; }

        // IDiskQueueEntry Explicit Interface Implementations.
        Guid IDiskQueueEntry.DQE_EntryUid { get; set; }
        DateTime IDiskQueueEntry.DQE_Timestamp { get; set; }
        kvStatusCode IDiskQueueEntry.DQE_Status { get; set; }

        void IDiskQueueEntry.DQE_Serialize(PacketBuffer pb_)
        {
            pb_.Write(MessageUid);
            pb_.WriteStringWithLen(ContainerXwmType);
            pb_.WriteStringWithLen(MedicalRecordNo);
            pb_.WriteStringWithLen(SampleId);
            pb_.WriteStringWithLen(PatientName);
            pb_.WriteStringWithLen(MessageText);
            pb_.Write((int)StorageType);
            // The storage goes last: its text runs to the end of the entry.
            if (StorageType == TypeStorage.HL7 && StorageHL7 != null)
                StorageHL7.Serialize(pb_);
            else if (StorageType == TypeStorage.Astm && StorageAstm != null)
                StorageAstm.Serialize(pb_);
        }

        void IDiskQueueEntry.DQE_Deserialize(PacketBuffer pb_)
        {
            MessageUid = pb_.ReadGuid();
            ContainerXwmType = pb_.ReadStringWithLen();
            MedicalRecordNo = pb_.ReadStringWithLen();
            SampleId = pb_.ReadStringWithLen();
            PatientName = pb_.ReadStringWithLen();
            MessageText = pb_.ReadStringWithLen();
            StorageType = (TypeStorage)pb_.ReadInt32();
            if (pb_.AtEndOfStream)
                return;
            if (StorageType == TypeStorage.HL7)
            {
                StorageHL7 = new xHL7Storage();
                StorageHL7.Deserialize(pb_, true);
            }
            else if (StorageType == TypeStorage.Astm)
            {
                StorageAstm = new xAstmStorage();
                StorageAstm.Deserialize(pb_, fReadChildren_: true);
            }
        }
    }
}
