/*
 * Checks the ASTM record model and the low-level ASTM link. The first test parses a full message
 * into header, patient, order, result, comment and terminator records. It checks components,
 * repeats and escapes, then requires both Serialize and a clone's Serialize to reproduce the text
 * byte for byte. The mapping test seeds the map table through TestDb. The link tests connect an
 * xAstm1381Impl to a translator and a capturing connector. Device bytes go in through
 * HandleNewData, bytes for the device come out of the connector's Written queue, and callbacks
 * land in the Sent, Failed and Received queues that the tests wait on.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests.Framework
{
    public class AstmTests
    {
        /// <summary>
        /// The header declares \ as the repeat delimiter, ^ as the component delimiter and &amp; as
        /// the escape. &amp;F&amp;, &amp;S&amp; and &amp;E&amp; stand for the field, component and
        /// escape delimiters, which the asserts expect decoded as |, ^ and &amp;.
        /// </summary>
        const string Message =
            "H|\\^&|||LIS^1.0|||||HOST||P|1|20240105103000\r" +
            "P|1|PRAC&F&1|LAB1||Doe&S&Ray^John^Q||19600101120000|M|||||DR1^Who^Jim\\DR2^House^Greg|V7\r" +
            "O|1|SID1^2|^^ 77^B|^^^GLU\\^^^NA^X^Y|R||20240105090000||||N||||||||||||||F\r" +
            "R|1|^^^GLU|98^high|mg/dL|70 to 110^fasting|H^1||F||Tom^Ann|20240105100000|20240105101500|AU1\r" +
            "C|1|I|code^Note &E& more|G\r" +
            "L|1|N\r";

        [Fact]
        public void MessageReadAndWrittenBackKeepsRecordsAndFields()
        {
            var storage = new xAstmStorage();
            Assert.True(storage.Deserialize(new PacketBuffer(PacketEncoding.GetBytes(Message), false), true));

            xAstmPatient patient = storage.Header.Patients.Single();
            // The sender id field comes back as its components, "LIS" and "1.0".
            Assert.Equal(new[] { "LIS", "1.0" }, storage.Header.f05_SenderId);
            Assert.Equal("HOST", storage.Header.f10_ReceiverID.c01_c1);
            Assert.Equal("PRAC|1", patient.f03_PracticeId);
            // "Doe&S&Ray" decodes to "Doe^Ray" inside one component, rather than being split into
            // two.
            Assert.Equal("Doe^Ray", patient.f06_Patient.c01_LastName);
            Assert.Equal(new DateTime(1960, 1, 1, 12, 0, 0), patient.f08_DOB);
            // The \ repeat delimiter yields two physicians, DR1 and DR2.
            Assert.Equal(new[] { "DR1", "DR2" }, patient.f14_Physicians.Select(doc => doc.c01_ID));
            Assert.Equal("V7", patient.f15_VisitId);
            xAstmOrder order = patient.Orders.Single();
            Assert.Equal(new[] { "SID1", "2" }, order.f03_SpecimenIds);
            // The leading space of " 77" is kept, because the component is not trimmed.
            Assert.Equal(" 77", order.f04_InstumentSpecimenIds[2]);
            Assert.Equal(new[] { "GLU", "NA" }, order.f05_TestIds.Select(test => test.c04_TestCode));
            // Components beyond the named test fields are kept in ExtraComps. This is what lets
            // the round trip reproduce "^^^NA^X^Y".
            Assert.Equal(new[] { "X", "Y" }, order.f05_TestIds[1].ExtraComps);
            Assert.Equal("N", order.f12_ActionCode);
            Assert.Equal("F", order.f26_RecordType);
            xAstmResult result = order.Results.Single();
            Assert.Equal(new[] { "98", "high" }, result.f04_ResulValues);
            // "70 to 110" is split into a low and a high bound, so the high bound is "110".
            Assert.Equal("110", result.f06_ReferenceRanges[0].c01_Hi);
            Assert.Equal("1", result.f07_ResultAbnormal[1]);
            Assert.Equal("Ann", result.f11_VerifyingTech);
            Assert.Equal(new DateTime(2024, 1, 5, 10, 15, 0), result.f13_CompletedTimestamp);
            // &E& in the comment text decodes to a plain &.
            Assert.Equal("Note & more", result.Comments.Single().f04c2_CommentText);
            Assert.Equal("N", storage.Terminator.f03_TerminationCode);

            var pb = new PacketBuffer();
            // Serialize must give back the original text exactly, including the \r after the final
            // L record.
            Assert.Equal(Message, pb.GetRangeCopyAsString(0, storage.Serialize(pb).Length));
            pb = new PacketBuffer();
            // A clone serializes the same way, which shows Clone carries every field that
            // Serialize writes.
            Assert.Equal(Message, pb.GetRangeCopyAsString(0, storage.Clone().Serialize(pb).Length));
        }

        [Fact]
        public void CodesAreMappedThroughTheMapTable()
        {
            // The first row maps result GLU to GLUC for module Astm. The second, a test row for
            // CBC, has enabled set to 0.
            TestDb.Open("insert into map (module_name, map_type, src_code, dst_code, dst_description, dst_units) values ('Astm', 'R', 'GLU', 'GLUC', 'Glucose', 'mmol/L')",
                        "insert into map (enabled, module_name, map_type, src_code, dst_code) values (0, 'Astm', 'T', 'CBC', 'OFF')");
            var storage = new xAstmStorage();
            var result = new xAstmResult(storage);

            // The module name matches, so the result takes the mapped test code and units.
            Assert.True(xAstmUtil.mapResult(storage, result, "Astm", new xAstmTestInfo(storage) { c04_TestCode = "GLU" }));
            Assert.Equal("GLUC", result.f03_TestIds.Single().c04_TestCode);
            Assert.Equal("mmol/L", result.f05_Units);
            // No row exists for module "Other", so mapResult reports false.
            Assert.False(xAstmUtil.mapResult(storage, result, "Other", new xAstmTestInfo(storage) { c04_TestCode = "GLU" }));
            // The disabled CBC row is not applied, and the code comes back unchanged as "CBC"
            // rather than "OFF".
            Assert.Equal("CBC", xAstmUtil.mapTest("Astm", new xAstmTestInfo(storage) { c04_TestCode = "CBC" }).dst_code);
        }

        [Fact]
        public void QueuedStorageGoesOutAsEnqFramesAndEot()
        {
            using (var link = new Link())
            {
                var storage = new xAstmStorage();
                storage.Header.Patients.Add(new xAstmPatient(storage) { f03_PracticeId = "PAT7" });
                storage.Terminator.f03_TerminationCode = "N";
                // Queuing a message makes the link bid for the line with ENQ.
                link.Translator.Impl.QueMessageToDevice(storage);

                Assert.Equal(Enq, link.NextWrite());
                int nr = 1;
                // After each ACK the next record goes out as a frame. Frame numbers start at 1 and
                // rise by one: H, P and L are frames 1, 2 and 3. The header holds only its
                // delimiters because no other header field is set.
                foreach (string record in new[] { "H|\\^&", "P|1|PAT7", "L|1|N" })
                {
                    link.FromDevice(Ack);
                    Assert.Equal(AstmInstrument.Frame(nr++, record), link.NextWrite());
                }
                link.FromDevice(Ack);
                // The ACK of the last frame is answered with EOT, after which OnAstmMessageSent
                // hands back the same instance.
                Assert.Equal(Eot, link.NextWrite());
                Assert.True(link.Translator.Sent.TryTake(out xAstmStorage sent, 5000));
                Assert.Same(storage, sent);
            }
        }

        [Fact]
        public void AFrameNakedSixTimesFailsTheMessageAndDropsIt()
        {
            using (var link = new Link())
            {
                var storage = new xAstmStorage();
                link.Translator.Impl.QueMessageToDevice(storage);
                Assert.Equal(Enq, link.NextWrite());
                link.FromDevice(Ack);
                byte[] frame = link.NextWrite();
                // Each NAK brings a resend of the identical frame. Here the first five NAKs give
                // five resends, so the frame is sent six times in all.
                for (int i = 1; i < 6; i++)
                {
                    link.FromDevice(Nak);
                    Assert.Equal(frame, link.NextWrite());
                }
                // The sixth NAK ends the transfer with EOT and reports the message through
                // OnAstmMessageFail.
                link.FromDevice(Nak);
                Assert.Equal(Eot, link.NextWrite());
                Assert.True(link.Translator.Failed.TryTake(out xAstmStorage failed, 5000));
                Assert.Same(storage, failed);
                // Nothing more is written within 500 ms, so the failed message is dropped rather
                // than retried.
                Assert.False(link.Connector.Written.TryTake(out byte[] _, 500), "the failed message is sent again");
            }
        }

        [Fact]
        public void AFrameWithAWrongChecksumIsNakedAndTakenOnceWhenSentAgain()
        {
            using (var link = new Link())
            {
                // When the device bids with ENQ, the link answers ACK.
                link.FromDevice(Enq);
                Assert.Equal(Ack, link.NextWrite());
                byte[] frame = AstmInstrument.Frame(1, "H|\\^&|||LIS");
                byte[] bad = (byte[])frame.Clone();
                // The byte three from the end is overwritten with '1' if it was '0' and with '0'
                // otherwise, so the copy always differs from the good frame.
                bad[bad.Length - 3] = (byte)(bad[bad.Length - 3] == '0' ? '1' : '0');
                link.FromDevice(bad);
                Assert.Equal(Nak, link.NextWrite());
                // The good frame with the same number 1 is then accepted.
                link.FromDevice(frame);
                Assert.Equal(Ack, link.NextWrite());
                link.FromDevice(AstmInstrument.Frame(2, "L|1|N"));
                Assert.Equal(Ack, link.NextWrite());
                link.FromDevice(Eot);
                // EOT ends the message, which reaches OnAstmMessageReceived.
                Assert.True(link.Translator.Received.TryTake(out xAstmStorage received, 5000));
                Assert.Equal("LIS", received.Header.f05_SenderId[0]);
                // Only one message arrives, which shows the refused frame was not kept alongside
                // the accepted one.
                Assert.False(link.Translator.Received.TryTake(out xAstmStorage _, 500), "the frame was taken twice");
            }
        }

        #region Link through a translator and a connector
        /// <summary>
        /// ASCII control bytes ENQ, ACK, NAK and EOT, each sent or received as a one-byte packet.
        /// </summary>
        static readonly byte[] Enq = { 0x05 }, Ack = { 0x06 }, Nak = { 0x15 }, Eot = { 0x04 };

        /// <summary>
        /// Parameters that switch logging off for the test modules.
        /// </summary>
        static xParamDictionary Quiet() => new xParamDictionary { ["log_level"] = "None" };

        /// <summary>
        /// A connector that keeps the payload of every xmWriteData it gets in Written, in order,
        /// and ignores any other message.
        /// </summary>
        class CaptureConnector : xConnectorBase
        {
            public BlockingCollection<byte[]> Written = new BlockingCollection<byte[]>();

            public CaptureConnector() : base(new xModule { module_name = "AstmConnector", module_uid = Guid.NewGuid() }, Quiet(), null) { }

            public override void ReceiveMessage(xmIMessage xm_)
            {
                if (xm_ is xmWriteData wd)
                    Written.Add(wd.Data.GetRangeCopy(0, wd.Data.Length));
            }
        }

        /// <summary>
        /// A translator that turns the link's callbacks into queues the tests can wait on. It also
        /// passes the link's control characters and frames to its connector through
        /// WriteDataToConnector.
        /// </summary>
        class AstmTranslator : xTranslatorBase, IAstm1381Callback
        {
            public xAstm1381Impl Impl = new xAstm1381Impl();
            public BlockingCollection<xAstmStorage> Sent = new BlockingCollection<xAstmStorage>();
            public BlockingCollection<xAstmStorage> Failed = new BlockingCollection<xAstmStorage>();
            public BlockingCollection<xAstmStorage> Received = new BlockingCollection<xAstmStorage>();

            public AstmTranslator(CaptureConnector connector_) : base(new xModule { module_name = "AstmTranslator", module_uid = Guid.NewGuid() }, Quiet(), null)
            {
                // Setting m_Connector is what lets WriteDataToConnector reach the capturing
                // connector.
                m_Connector = connector_;
            }

            public override void ReceiveMessage(xmIMessage xm_) { }

            ILogger IAstm1381Callback.ProvideLogger() => m_log;
            string IAstm1381Callback.ProvideModuleName() => ModuleName;
            void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_) => Sent.Add(storage_);
            void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_) => Received.Add(storage_);
            void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_) => Failed.Add(storage_);
            void IAstm1381Callback.SendToDevice(eAstmControlChar val_) => WriteDataToConnector(Guid.Empty, val_);
            void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_) => WriteDataToConnector(Guid.Empty, frameUid_, pb_);
        }

        class Link : IDisposable
        {
            public CaptureConnector Connector = new CaptureConnector();
            public AstmTranslator Translator;

            public Link()
            {
                Translator = new AstmTranslator(Connector);
                // The connector is tied to the translator, the link takes the translator as its
                // callback, and the state is set to Idle before any data is handled.
                Connector.Initialize(Translator);
                Translator.Impl.Initialize(Translator);
                Translator.Impl.AstmLinkState = eAstmLinkState.Idle;   // as translators do on xmResourceOpen
            }

            /// <summary>
            /// Device bytes are wrapped in a PacketBuffer and fed straight into the link.
            /// </summary>
            public void FromDevice(byte[] data_) => Translator.Impl.HandleNewData(new PacketBuffer(data_, true));

            public byte[] NextWrite()
            {
                // Waits up to 5 seconds for the next write and fails the test if none arrives.
                Assert.True(Connector.Written.TryTake(out byte[] data, 5000), "nothing written to the connector");
                return data;
            }

            public void Dispose()
            {
                // The link is destroyed before the connector it writes to.
                Translator.Impl.Destroy();
                Connector.Destroy();
            }
        }
        #endregion
    }
}
