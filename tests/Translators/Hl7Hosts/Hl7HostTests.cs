// Tests of the HL7 host translators on xHl7TranslatorBase: one engine runs the DataServer (logged in
// to the stand-in server) and the fifteen translators, each on a ServerSocket; the test is the host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using prineTia.Framework;
using prineTia.Stubs;
using Xunit;
using static prineTia.Tests.EngineRun;

namespace prineTia.Tests.Translators.Hl7Hosts
{
    /// <summary>
    /// Class fixture shared by the host tests. It gives each of the fifteen translators its own
    /// free port before the run starts, and waits for a device info message before any test runs;
    /// the constructor assert fails if none arrives.
    /// </summary>
    public class Hl7HostEngine : IDisposable
    {
        /// <summary>
        /// Tests look up a translator's port by these names. Each name is also passed three times
        /// to Module as the module and translator it configures.
        /// </summary>
        static readonly string[] Names = { "JalroLio", "BelbeTia", "BrameVia", "GEResults", "EvleLor", "DocAssistOrders", "ElreRio",
            "AcumenResults", "GEOrders", "MyChartResults", "GreenwayResultsOut", "DocAssistResults", "TelteRix", "BrivoRix", "MyChartOrders" };
        public readonly Dictionary<string, int> Ports = new Dictionary<string, int>();
        readonly ServerRun m_run;

        public Hl7HostEngine()
        {
            // The one-second ack_timeout is what the late-acknowledgement test waits out and sees
            // in its status text. GEOrders takes the patient ID from PID field 3.
            var sql = new List<string> { "insert into param values ('GEOrders', 'pid_field', '3', '')", "insert into param values ('GreenwayResultsOut', 'ack_timeout', '1', '')" };
            foreach (string name in Names)
            {
                Ports[name] = FreePort();
                sql.Add(Module(name, name, name, "ServerSocket", "port_number", Ports[name].ToString()));
            }
            m_run = new ServerRun(sql.ToArray());
            Assert.True(WaitFor(() => Find<xwmDeviceInfo>(x => true) != null));
        }

        public RemoteDataServer Server => m_run.Server;

        public void Dispose() => m_run.Dispose();

        /// <summary>
        /// LastOrDefault returns the most recent matching message, or null when none has arrived.
        /// </summary>
        public T Find<T>(Func<T, bool> match_) where T : xWireMessageBase => m_run.Of<T>().LastOrDefault(match_);

        public xwmStatusReport Status(Guid refUid_)
        {
            // If the report never comes, Find returns null and the caller's StatusCode access
            // fails.
            WaitFor(() => Find<xwmStatusReport>(s => s.RefMessageUid == refUid_) != null);
            return Find<xwmStatusReport>(s => s.RefMessageUid == refUid_);
        }

        public DiskBackedSyncList<AuditQueEntry> Audit(string file_)
        {
            // Opens the audit list file in the database directory fresh on each call, so it shows
            // what the translator has written by then.
            var list = new DiskBackedSyncList<AuditQueEntry>(null, Path.Combine(ConfigDb.Instance.DatabaseDir, file_));
            list.ReadFromDisk();
            return list;
        }
    }

    public class Hl7HostTests : IClassFixture<Hl7HostEngine>
    {
        /// <summary>
        /// The sample result every translator test starts from; single tests vary it with Replace,
        /// such as a new INT456 value to tag one message or removing the ZPS segment. The control
        /// ID is the tenth field of MSH, which Ack echoes.
        /// </summary>
        const string Oru = "MSH|^~\\&|PRINETIA|LAB|HOST|CLINIC|20240105153000||ORU^R01|6f1c2a3e-1111-4000-8000-000000000001|P|2.5|||AL|NE\r" +
            "PID|1|EXT123|INT456|ALT789|DOE^JANE^Q||19800101|F||AA||||||||ACC55\r" +
            "PV1|1|O|WARD1^^^MAINFAC^^^^^Main Wing|||||REF1^SMITH^JOHN|||||||||||VIS77|||||||||||||||||||||||||20240105140000\r" +
            "ORC|SC|ORD1|FIL1|GRP1|||||20240105150000\r" +
            "OBR|1|ORD1|FIL1|GLU^Glucose^L|||20240105143000||||||||SER|DOC1^WHO^A|||Y|||||CH|S\r" +
            "OBX|1|NM|GLU^Glucose^L||95|mg/dL|70-99|N|||F|||20240105151500|PRD1^Main Lab^1 Main St^Springfield^IL^62701^^555-0100\r" +
            "OBX|2|ED|PDF^Report^L||^TEXT^^Base64^SGVsbG8=||||||F\r" +
            "ZPS|1|MAINLAB\r";
        readonly Hl7HostEngine m_run;

        public Hl7HostTests(Hl7HostEngine run_)
        {
            m_run = run_;
        }

        /// <summary>
        /// Wraps the host's message in the HL7 minimal lower layer framing: a vertical tab to
        /// start, then FS and CR to end. Message type, PID sex, race and ORC field 4 vary; the
        /// control ID is C1.
        /// </summary>
        static string Orm(string type_, string sex_, string race_, string orc4_ = "A.123.B") =>
            "\vMSH|^~\\&|EHR|CLINIC|PRINETIA|LAB|20240105153000||" + type_ + "|C1|P|2.3\r" +
            "PID|1|EXT123|INT456|ALT789|DOE^JANE^Q||19800101|" + sex_ + "||" + race_ + "||||||||ACC55\r" +
            "PV1|1|O|WARD1||||||||||||||||VIS77\rORC|NW|ORD1||" + orc4_ + "|||||20240105150000\rOBR|1|||GLU^Glucose^L|||20240105143000\r\x1c\r";

        /// <summary>
        /// Splitting on | puts MSH-10 at index 9, since the first separator is itself MSH-1. The
        /// control ID is echoed from the message as the translator sent it, because some
        /// translators replace the original.
        /// </summary>
        static void Ack(TcpClient c_, string oru_, string code_) =>
            Send(c_, "\vMSH|^~\\&|HOST|CLINIC|PRINETIA|LAB|20240105153100||ACK^R01|A1|P|2.3\rMSA|" + code_ + "|" + oru_.Split('|')[9] + "\r\x1c\r");

        [Theory]
        [InlineData("JalroLio", "|VIS77|2.3|||AL|NE\rPID|", "||2054-5||||||||ACC55\rORC|", "|MAINLAB\rOBX|2|")]
        [InlineData("BrameVia", "MSH|^~\\&|||HOST|CLINIC|", "PID|1||EXT123|ALT789|")]
        [InlineData("GEResults", "PID|1|INT456|INT456|", "PV1|||MAINFAC|", "ORC|RE|ORD1|", "||B|")]
        [InlineData("AcumenResults", "PV1|||||||||||||||||||VIS77\r")]
        [InlineData("MyChartResults", "||ORU^R01|82630788913799986306258969608180465665|P|2.5\rPID|", "|ACC55^^^^^F^Y\rORC|SC|ORD1^LAB|FIL1^LAB|", "|MAINLAB\r")]
        [InlineData("GreenwayResultsOut", "ORC|SC|VIS77|FIL1|", "|Y|||||Lab|P\r")]
        [InlineData("DocAssistResults", "PID|1|EXT123|EXT123|", "OBR|1|ORD1|VIS77|", "|Y|Main Lab^1 Main St^Springfield^IL^62701|")]
        [InlineData("BrivoRix", "PID|1|EXT123|EXT123|EXT123|", "|ACC55\rORC|SC|ORD1|ORD1|", "|^^^GLU^Glucose|", "|PRD1 - Main Lab - 1 Main St Springfield IL 62701 - 555-0100\r")]
        public void AResultReachesTheHostReshapedAndItsAckCompletesIt(string name_, params string[] expected_)
        {
            // The host connects before the result is sent, so the translator has a link to deliver
            // on.
            using (TcpClient host = Connect(m_run.Ports[name_]))
            {
                Guid uid = m_run.Server.SendResults(Uid(name_), kvKey.HL7, Oru);
                string oru = ReadUntil(host, "\x1c\r");
                Assert.StartsWith("\vMSH|", oru);
                // Every translator must carry the OBR observation time through, whatever else it
                // reshapes.
                Assert.Contains("|20240105143000|", oru);
                foreach (string part in expected_)
                    Assert.Contains(part, oru);
                Ack(host, oru, "AA");
                Assert.Equal(kvStatusCode.Complete, m_run.Status(uid).StatusCode);
            }
        }

        [Fact]
        public void AnInstrumentsAstmResultReachesTheHostAsAnObservationResult()
        {
            using (TcpClient host = Connect(m_run.Ports["GEResults"]))
            {
                // An ASTM upload for this translator must also leave as an HL7 ORU^R01.
                Guid uid = m_run.Server.SendResults(Uid("GEResults"), kvKey.ASTM, "H|\\^&|||INST\rP|1|EXT1|INT1||DOE^JANE\rO|1|S1||^^^GLU\rR|1|^^^GLU|95|mg/dL||N||F\rL|1|N\r");
                string oru = ReadUntil(host, "\x1c\r");
                Assert.Contains("|ORU^R01|", oru);
                Ack(host, oru, "AA");
                Assert.Equal(kvStatusCode.Complete, m_run.Status(uid).StatusCode);
            }
        }

        [Theory]
        [InlineData("BelbeTia", "ORM^O01", "F", "B", "||AA|", "||A.123.B\r", "OBR|1|123||")]
        [InlineData("EvleLor", "ORM^O01", "O", "B", "|U||AA|")]
        [InlineData("DocAssistOrders", "ADT^A04", "F", "B", "||ADT^A04|C1|", "|F||B|")]
        [InlineData("ElreRio", "ORM^O01", "N", "I", "|U||NA|")]
        [InlineData("GEOrders", "ORM^O01", "F", "B", "PID|1|INT456|INT456|", "||AA|")]
        [InlineData("TelteRix", "ORM^O01", "N", "2054-5", "|U||AA|", "||C1\r")]
        [InlineData("MyChartOrders", "ORM^O01", "0", "X", "PID|1|INT456|EXT123|", "|F||U|", "PV1|\r", "OBR|1|||GLU^Glucose^L||20240105150000")]
        public void AnOrderFromTheHostIsAckedAndReachesTheDataServerReshaped(string name_, string type_, string sex_, string race_, params string[] expected_)
        {
            using (TcpClient host = Connect(m_run.Ports[name_]))
            {
                Send(host, Orm(type_, sex_, race_));
                // The host's control ID C1 must be echoed in an AA acknowledgement before the
                // order is looked for on the data server side.
                Assert.Contains("MSA|AA|C1\r", ReadUntil(host, "\x1c\r"));
            }
            Guid uid = Uid(name_);
            Assert.True(WaitFor(() => m_run.Find<xWireMessageBase>(x => x.SourceDeviceUid == uid && (x is xwmOrder || x is xwmADT)) != null));
            var xwm = m_run.Find<xWireMessageBase>(x => x.SourceDeviceUid == uid && (x is xwmOrder || x is xwmADT));
            // ADT^A04 must arrive as an ADT message and every other type as an order; the blob is
            // read from whichever one it is.
            Assert.Equal(type_ == "ADT^A04", xwm is xwmADT);
            string order = PacketEncoding.GetString((xwm as xwmOrder)?.BinaryBlob ?? ((xwmADT)xwm).BinaryBlob);
            Assert.Contains("20240105143000", order);
            foreach (string part in expected_)
                Assert.Contains(part, order);
        }

        [Fact]
        public void AnAckedResultIsAuditedAndANakedOneIsReportedAndDropped()
        {
            Guid module = Uid("JalroLio"), naked;
            using (TcpClient host = Connect(m_run.Ports["JalroLio"]))
            {
                // Distinct MRN values let each of the two messages be found in the audit list
                // afterwards.
                m_run.Server.SendResults(module, kvKey.HL7, Oru.Replace("INT456", "MRN-ACK"));
                Ack(host, ReadUntil(host, "\x1c\r"), "AA");
                naked = m_run.Server.SendResults(module, kvKey.HL7, Oru.Replace("INT456", "MRN-NAK"));
                Ack(host, ReadUntil(host, "\x1c\r"), "AE");
                // The AE answer is reported to the data server with this text instead of being
                // resent.
                Assert.Equal("Host Nak'ed message\n", m_run.Status(naked).StatusMessage);
            }
            var audit = m_run.Audit("JalroLio-audit.db");
            var acked = audit.Find(e => e.MedicalRecordNo == "MRN-ACK").Single();
            // The audit entry takes ORD1 as sample ID and writes the name as last,first middle.
            Assert.Equal(new[] { "ORD1", "DOE,JANE Q" }, new[] { acked.SampleId, acked.PatientName });
            Assert.Equal(kvStatusCode.Complete, acked.Status);
            Assert.Equal(kvStatusCode.Error, audit.Find(e => e.MedicalRecordNo == "MRN-NAK").Single().Status);
            // The auditFile list keeps the refused message's text, and the auditerrors list keeps
            // its error.
            Assert.Contains(m_run.Audit("JalroLio-auditFile.db").Find(e => true), e => e.MessageText.Contains("|MRN-NAK|"));
            Assert.Contains(m_run.Audit("JalroLio-auditerrors.db").Find(e => true), e => e.MessageText.StartsWith("Host Nak'ed"));
        }

        [Fact]
        public void AResultNotAckedInTimeStaysQueuedAndGoesAgainOnTheNextConnection()
        {
            Guid late;
            using (TcpClient host = Connect(m_run.Ports["GreenwayResultsOut"]))
            {
                late = m_run.Server.SendResults(Uid("GreenwayResultsOut"), kvKey.HL7, Oru.Replace("INT456", "MRN-LATE"));
                Assert.Contains("|MRN-LATE|", ReadUntil(host, "\x1c\r"));
                // No acknowledgement is sent, so after the one-second timeout the status report
                // arrives while the message remains queued.
                Assert.StartsWith("No ACK from the host within 1 s", m_run.Status(late).StatusMessage);
            }
            var queue = new DiskBackedSyncList<xHL7LogEntry>(null, Path.Combine(ConfigDb.Instance.DatabaseDir, "GreenwayResultsOut-queue.db"));
            queue.ReadFromDisk();
            // The unacknowledged message is still at the head of the translator's disk queue after
            // the host goes away.
            Assert.Equal(late, queue.Peek().MessageUid);
            using (TcpClient host = Connect(m_run.Ports["GreenwayResultsOut"]))
            {
                // A new connection gets the queued message again without anything being resent by
                // the test.
                string again = ReadUntil(host, "\x1c\r");
                Assert.Contains("|MRN-LATE|", again);
                Ack(host, again, "AA");
                Assert.True(WaitFor(() => m_run.Find<xwmStatusReport>(s => s.RefMessageUid == late && s.StatusCode == kvStatusCode.Complete) != null));
            }
        }

        [Fact]
        public void MessagesATranslatorCannotUseAreReportedAndNotPassedOn()
        {
            using (TcpClient host = Connect(m_run.Ports["JalroLio"]))
            {
                Guid uid = m_run.Server.SendResults(Uid("JalroLio"), kvKey.HL7, Oru.Replace("ZPS|1|MAINLAB\r", ""));
                // A result without a ZPS segment is rejected with this status text.
                Assert.Equal("PrisaLix Exception:\nRequires a ZPS Segment!", m_run.Status(uid).StatusMessage);
                // The host must receive nothing for that result.
                Assert.Empty(ReadUntil(host, "\x1c\r", 1));
            }
            using (TcpClient host = Connect(m_run.Ports["BelbeTia"]))
            {
                Send(host, Orm("ORM^O01", "F", "B", "A123").Replace("|C1|", "|C2|"));
                Assert.Contains("MSA|AE|C2|Partner Exception: ORC field 4 missing a Decimal Point\r", ReadUntil(host, "\x1c\r"));
            }
            Assert.Contains(m_run.Audit("BelbeTia-auditerrors.db").Find(e => true), e => e.MessageText.Contains("Decimal Point"));
            // The rejected order must never reach the data server as an order.
            Assert.Null(m_run.Find<xwmOrder>(x => PacketEncoding.GetString(x.BinaryBlob).Contains("|C2|")));
        }
    }
}
