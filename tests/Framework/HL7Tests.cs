/*
 * Covers the HL7 model, the MLLP link, and the disk-backed lists that store HL7 messages. Parse
 * and Text turn text into an xHL7Storage and back, and the conversion tests use them too. The link
 * tests drive xHL7Impl through Hl7Translator. Data given to HandelNewData is framed with 0x0B in
 * front and 0x1C 0x0D behind, and each complete message reaches OnHl7MessageReceived. There, ACKs
 * are passed to HandleAckData and other messages are collected, while whatever the link writes
 * lands in the inner connector's MsgQue. The last tests write audit and log entries and read them
 * back through a second list on the same file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests.Framework
{
    public class HL7Tests
    {
        /// <summary>
        /// An ORU with an escaped \T\, a repeat (N~H) in OBX-8, and an NTE after the second OBX.
        /// </summary>
        internal const string Oru =
            "MSH|^~\\&|LAB|FAC|HOST|HFAC|20240102103000||ORU^R01|MSG0001|P|2.3|||NE|NE\r" +
            "PID|1|EXT123|INT456||Doe^John^Q||19800101000000|M||||||||||ACC789|123-45-6789\r" +
            "PV1|||WARD^^^CLINIC^^^^^Main ward||||D1^Attend^Amy||||||||||||V100\r" +
            "ORC|RE|PL1|FL1|GRP1|||||20240102090000|||D2^Order^Olga\r" +
            "OBR|1|PL1|FL1|CBC^Complete blood count^L|||20240102080000||||||||BLD|D2^Order^Olga||||||20240102100000||LAB|F\r" +
            "OBX|1|NM|718-7^Hemoglobin \\T\\ Hct^LN||13.5|g/dL^grams per deciliter|12-16|N~H|||F|||20240102095000|LAB1^Main Lab|T1^Tech^Tom\r" +
            "OBX|2|NM|789-8^RBC^LN||4.5|10*6/uL|4.2-5.4||||F\r" +
            "NTE||L|Specimen slightly hemolyzed\r";

        internal static xHL7Storage Parse(string text_)
        {
            var storage = new xHL7Storage();
            // If parsing fails, the parser's error list becomes the assert message.
            Assert.True(storage.Deserialize(new PacketBuffer(PacketEncoding.GetBytes(text_), false), true), string.Join("\n", storage.ErrorList));
            return storage;
        }

        internal static string Text(xHL7Storage storage_)
        {
            var pb = storage_.Serialize(new PacketBuffer());
            return pb.GetRangeCopyAsString(0, pb.Length);
        }

        [Fact]
        public void OruIsReadIntoTheModelAndWrittenBackUnchanged()
        {
            var storage = Parse(Oru);

            var pid = Assert.Single(storage.Header.Patients);
            Assert.Equal("John", pid.f05_Patient.c02_FirstName);
            Assert.Equal("ACC789", pid.f18_AccountNo);
            Assert.Equal("CLINIC", pid.PV1.f03_PatientLocation.c04_FacilityName);
            Assert.Equal("V100", pid.PV1.f19_VisitId);
            var obr = Assert.Single(Assert.Single(pid.ORC).OBR);
            Assert.Equal("Olga", obr.f16_OrderingProvider.c03_FirstName);
            Assert.Equal(2, obr.OBX.Count);
            // \T\ in the test name decodes to &.
            Assert.Equal("Hemoglobin & Hct", obr.OBX[0].f03_TestIds.c02_TestName);
            Assert.Equal(new[] { "N", "H" }, obr.OBX[0].f08_ResultAbnormal);
            Assert.Equal("Main Lab", obr.OBX[0].f15_ProducerId.c02_Name);
            // The NTE follows the second OBX and is attached to it.
            Assert.Equal("Specimen slightly hemolyzed", Assert.Single(obr.OBX[1].NTE).f03_CommentText);

            // Serializing reproduces the input exactly.
            Assert.Equal(Oru, Text(storage));
        }

        [Fact]
        public void ObservationTimeWithMinutesAndAnOffsetIsRead()
        {
            // The observation time is rewritten with minute precision and an offset of -0500.
            var storage = Parse(Oru.Replace("20240102095000|LAB1", "202401020950-0500|LAB1"));

            var obx = storage.Header.Patients[0].ORC[0].OBR[0].OBX[0];
            Assert.Equal(new DateTimeOffset(2024, 1, 2, 9, 50, 0, TimeSpan.FromHours(-5)), obx.f14_ObservationTimestamp);
        }

        /// <summary>
        /// A translator with the HL7 link; its connector is a second, never started instance whose
        /// queue keeps what the translator writes.
        /// </summary>
        class Hl7Translator : xTranslatorBase, IHl7CallBack
        {
            public xHL7Impl Impl = new xHL7Impl();
            public List<xHL7Storage> Received = new List<xHL7Storage>();
            public bool? Completed;

            /// <summary>
            /// Only the outer instance builds a connector, and that one is built with fConnector_
            /// true, so the recursion stops after a single level.
            /// </summary>
            public Hl7Translator(bool fConnector_ = false)
                : base(new xModule { module_uid = Guid.NewGuid(), module_name = "HL7Test" }, null, null)
            {
                if (!fConnector_)
                    m_Connector = new Hl7Translator(true);
                Impl.Initialize(this, this);
            }

            public xPluginBase Connector => (xPluginBase)m_Connector;
            public override void ReceiveMessage(xmIMessage xm_) { }
            public Guid ProvideResourceUid() => Guid.Empty;
            public void OnHL7MessageSent(xHL7Storage storage_) { }
            public void OnHl7MessageFail(xHL7Storage storage_) { }
            public void OnAckTimeout() { }
            /// <summary>
            /// Completed stays null until the link reports completion, then records whether the
            /// message passed.
            /// </summary>
            public void OnMessageComplete(bool pass_, string statusmsg_ = "Successfully sent", bool fClear = true) => Completed = pass_;

            public void OnHl7MessageReceived(xHL7Storage storage_)
            {
                // Replies of type ACK are handed back to the link so it can complete the message
                // it sent. Every other message is kept in Received.
                if (storage_.Header.f09_MessageType.StartsWith("ACK"))
                    Impl.HandleAckData(storage_, true);
                else
                    Received.Add(storage_);
            }
        }

        static PacketBuffer Frame(string text_, int start_, int count_)
        {
            // MLLP wraps the message in 0x0B at the start and 0x1C 0x0D at the end.
            byte[] wire = new byte[] { 0x0B }.Concat(PacketEncoding.GetBytes(text_)).Concat(new byte[] { 0x1C, 0x0D }).ToArray();
            // Math.Min clamps the count, so int.MaxValue means the rest of the frame after start_.
            return new PacketBuffer(wire, start_, Math.Min(count_, wire.Length - start_), true);
        }

        [Fact]
        public void MllpMessageInTwoChunksIsHandedOverAndAnAckCompletesTheSentMessage()
        {
            var t = new Hl7Translator();
            // The first 100 bytes hold no end marker, so nothing is handed over until the rest
            // arrives.
            t.Impl.HandelNewData(Frame(Oru, 0, 100));
            Assert.Empty(t.Received);
            t.Impl.HandelNewData(Frame(Oru, 100, int.MaxValue));
            var got = Assert.Single(t.Received);
            Assert.Equal(2, got.Header.Patients[0].ORC[0].OBR[0].OBX.Count);

            t.Impl.SendMessageToDevice(got);
            var xm = Assert.IsType<xmWriteData>(t.Connector.MsgQue.Take());
            string sent = xm.Data.GetRangeCopyAsString(0, xm.Data.Length);
            // Outgoing segments end in CR LF, because each \r of the text becomes \r\n between the
            // MLLP markers.
            Assert.Equal("\v" + Oru.Replace("\r", "\r\n") + "\u001c\r", sent);

            // MSA|AA names MSG0001, the control id of the message just sent, so the link completes
            // it as passed.
            t.Impl.HandelNewData(Frame("MSH|^~\\&|HOST|HFAC|LAB|FAC|20240102103005||ACK^R01|A1|P|2.3\rMSA|AA|MSG0001\r", 0, int.MaxValue));
            Assert.True(t.Completed);
        }

        [Fact]
        public void MllpMessagesThatShareAPacketAreAllHandedOver()
        {
            var t = new Hl7Translator();
            byte[] one = Wire("M1"), two = Wire("M2"), three = Wire("M3");
            // The first packet holds all of M1 plus the first 50 bytes of M2. The second holds the
            // rest of M2 and all of M3, and all three must come out in order.
            t.Impl.HandelNewData(new PacketBuffer(one.Concat(two.Take(50)).ToArray(), true));
            t.Impl.HandelNewData(new PacketBuffer(two.Skip(50).Concat(three).ToArray(), true));
            Assert.Equal(new[] { "M1", "M2", "M3" }, t.Received.Select(s => s.Header.f10_MessageControlId));
        }

        static byte[] Wire(string controlId_)
        {
            // Giving each copy its own control id is what lets the assert tell the messages apart.
            PacketBuffer pb = Frame(Oru.Replace("MSG0001", controlId_), 0, int.MaxValue);
            return pb.GetRangeCopy(0, pb.Length);
        }

        [Fact]
        public void AuditEntriesAreKeptUpToTheLimitAndReadBack()
        {
            string path = Path.Combine(TestDb.NewDir(), "Lab-audit.db");
            var audit = new DiskBackedSyncList<AuditQueEntry>(null, path);
            // Three entries go in, but only the HL7 entry and "file text" are read back below, so
            // the first entry, "old file", is no longer kept.
            CreateAudit.CreateAuditEntry(audit, "old file", "File Audit", 5, kvStatusCode.Complete);
            audit.CreateAuditEntry(Parse(Oru), "AuditQueEntry", "INT456", "PL1", "Doe,John Q", 5, kvStatusCode.Complete);
            audit.CreateAuditEntry("file text", "File Audit", 1, kvStatusCode.Error);

            // A second list on the same file shows the entries were written to disk.
            var read = new DiskBackedSyncList<AuditQueEntry>(null, path);
            read.ReadFromDisk();
            Assert.Equal(2, read.Count);
            var hl7 = read[0];
            Assert.Equal(AuditQueEntry.TypeStorage.storageMessage, hl7.StorageType);
            Assert.Equal(new[] { "INT456", "PL1", "Doe,John Q" }, new[] { hl7.MedicalRecordNo, hl7.SampleId, hl7.PatientName });
            Assert.Equal(Oru, Text(hl7.StorageHL7));
            Assert.Equal(AuditQueEntry.TypeStorage.storageText, read[1].StorageType);
            Assert.Equal("file text", read[1].MessageText);
            Assert.Equal(kvStatusCode.Error, read[1].Status);
        }

        [Fact]
        public void LoggedMessagesAreReadBackWithLinesAndStatus()
        {
            string dir = TestDb.NewDir();
            var lines = new List<string> { "MSH|^~\\&|LAB", "PID|1|EXT123" };
            // The list is cleared after serializing, and the lines still come back, so the blob
            // itself holds them.
            var blob = new HL7StringStorage(lines) { MessageUid = Guid.NewGuid(), Status = "Processing" }.Serialize(new PacketBuffer());
            lines.Clear();
            var storage = new HL7StringStorage();
            storage.Deserialize(blob);
            var log = new DiskBackedSyncList<HL7LogEntry>(null, Path.Combine(dir, "LabPak-Log.db"));
            log.WriteToDiskOnly(new HL7LogEntry { MessageUid = storage.MessageUid, ContainerXwmType = "x", Storage = storage });
            var queue = new DiskBackedSyncList<xHL7LogEntry>(null, Path.Combine(dir, "PF-queue.db"));
            queue.Add(new xHL7LogEntry { MessageUid = Guid.NewGuid(), ContainerXwmType = "x", Storage = Parse(Oru) });

            // Reads the log entry back by its message uid from a file written through
            // WriteToDiskOnly.
            log.ReadFromDisk(storage.MessageUid);
            var entry = log.Next();
            Assert.Equal("Processing", entry.Storage.Status);
            Assert.Equal("PID|1|EXT123", entry.Storage.Lines[1]);
            var wire = entry.Storage.SerializeToWireFormat(new PacketBuffer());
            // In wire form the lines are joined with \r only and wrapped in the MLLP markers.
            Assert.Equal("\vMSH|^~\\&|LAB\rPID|1|EXT123\r\u001c\r", wire.GetRangeCopyAsString(0, wire.Length));
            queue.ReadFromDisk();
            Assert.Equal(Oru, Text(queue.Next().Storage));
        }
    }
}
