// One run per ASTM translator in the real engine: the instrument's message reaches the
// stand-in data server after the translator's own rules; orders go out or are refused.
using System.Linq;
using System.Threading;
using prineTia.Framework;
using Xunit;
using static prineTia.Tests.EngineRun;

namespace prineTia.Tests.Translators.Astm1
{
    /// <summary>
    /// One test per translator image, each with its own AstmRun engine and download type. Each test
    /// checks the records posted to the data server after the instrument sends a message, and the
    /// records the instrument gets for an order. For QueryBased translators the order is sent first
    /// and a one-second sleep lets it be stored; then the instrument queries and receives the
    /// answer. Auto translators send the order without a query, and a null download type adds no
    /// download_type row. The status report that follows each order shows how the translator
    /// handled it. Lis is the header that the data server's orders start with.
    /// </summary>
    public class AstmTranslatorTests
    {
        const string Lis = "H|\\^&|||LIS";

        [Fact]
        public void Excell22_ControlTakesItsLevelAndAnOrderGoesOutAsCbc()
        {
            using (var run = new AstmRun("Excell22", "Auto"))
            {
                run.Send("H|\\^&|||Excell22", "P|1||||Control^Low", "O|1|QC123||^^^WBC|R", "R|1|^^^WBC|5.2|10^3/uL||N||F", "L|1|N");
                string[] r = run.Results();
                // The control patient name turns the sample id QC123 into QC123L in the patient id
                // field, with L for the Low level.
                Assert.Matches(@"^P\|1\|\|QC123L\|\|Control\^Low\|+10$", r[1]);
                // The order id becomes ten digits followed by L, and the test code becomes CBC
                // although the instrument sent WBC.
                Assert.Matches(@"^O\|1\|\d{10}L\|\|\^\^\^CBC\|R\|{10}BLD$", r[2]);

                run.Order(Lis, "P|1|PID7|LAB7||Doe^Jane||19800101|F|||||DR1^Who", "O|1|S777||^^^WBC\\^^^RBC|R||||||A||||SRM||||||||||O", "L|1|N");
                // Outgoing, the birth date is padded to fourteen digits, the doctor's code is
                // dropped from ^Who, both tests merge into one CBC test, and the fields after the
                // test are cut off.
                Assert.Equal(new[] { Lis, "P|1|PID7|LAB7||Doe^Jane||19800101000000|F|||||^Who", "O|1|S777||^^^CBC", "L|1|N" }, run.Receive());
                Assert.Equal(kvStatusCode.Complete, run.Status().StatusCode);
            }
        }

        [Fact]
        public void Obvelio_ControlIdComesFromTheResultTimeAndAQueryGetsItsOrderOrAnEmptyAnswer()
        {
            using (var run = new AstmRun("Obvelio", "QueryBased"))
            {
                run.Send("H|\\^&|||Obvelio", "P|1", "O|1|CTL1||^^^GLU|R||||||X||||Control", "R|1|^^^GLU|98|mg/dL||N||F||||20240105101500", "L|1|N");
                string[] r = run.Results();
                // The control id CTL1 moves into the patient id field.
                Assert.Matches(@"^P\|1\|\|CTL1\|+11$", r[1]);
                // The ten digits in front of CTL1 are the result time's day, month, hour, minute
                // and second, in that order; action code X becomes N.
                Assert.Equal("O|1|0501101500CTL1||^^^GLU|R||||||N", r[2]);

                run.Order(Lis, "P|1|PID8|||Roe^Ann", "O|1|S900||^^^GLU|R||||||A||||SRM", "L|1|N");
                Thread.Sleep(1000);
                run.Send("H|\\^&|||Obvelio", "Q|1|^S900||^^^ALL||||||||O", "L|1|N");
                // The queried order goes out with specimen SRM replaced by Sp.1.
                Assert.Equal("O|1|S900||^^^GLU|R||||||A||||Sp.1", run.Receive()[2]);
                Assert.Equal(kvStatusCode.Complete, run.Status().StatusCode);
                run.Send("H|\\^&|||Obvelio", "Q|1|^NOSUCH||^^^ALL||||||||O", "L|1|N");
                // For an unknown sample id the answer is an empty order that carries only the id
                // and Sp.1, ended by L|1|F.
                Assert.Equal(new[] { "H|\\^&", "P|1", "O|1|NOSUCH|||||||||||||Sp.1", "L|1|F" }, run.Receive());
            }
        }

        [Fact]
        public void Obvelio_AnOrderWithoutResultsLeavesTheOtherSamplesOfItsMessage()
        {
            using (var run = new AstmRun("Obvelio", "QueryBased"))
            {
                run.Send("H|\\^&|||Obvelio", "P|1", "O|1|S1||^^^GLU|R||||||N||||Sp.1", "P|2", "O|1|S2||^^^GLU|R||||||N||||Sp.1", "R|1|^^^GLU|98|mg/dL||N||F", "L|1|N");
                // No result follows the first order, yet the order of S2 still reaches the data
                // server.
                Assert.Contains("O|1|S2||^^^GLU|R||||||N", run.Results());
            }
        }

        [Fact]
        public void BioRadD10_TestCodeTakesItsExtraComponentAndOrdersAreRefused()
        {
            using (var run = new AstmRun("BioRadD10", null))
            {
                run.Send("H|\\^&|||D-10", "P|1", "O|1|S1010||^^^A1c|R||||||Q||||WB||||||||||I", "R|1|^^^A1c^1|5.6|%||N||R", "L|1|N");
                string[] r = run.Results();
                Assert.Equal("O|1|S1010||^^^A1c|R||||||N||||||||||||||F", r[2]);
                // The extra component 1 is appended to the test code as A1c-1 while it also stays
                // a component, and status R becomes F.
                Assert.Equal("R|1|^^^A1c-1^1|5.6|%||N||F", r[3]);
                run.Order(Lis, "P|1", "O|1|S1||^^^A1c", "L|1|N");
                // With no download_type row, this translator answers the order with a Failure
                // status.
                Assert.Equal(kvStatusCode.Failure, run.Status().StatusCode);
            }
        }

        [Fact]
        public void Pentra60_ControlLevelFromTheBarcodeAndOrdersGoOutTrimmed()
        {
            using (var run = new AstmRun("Pentra60", "Auto"))
            {
                run.Send("H|\\^&|||PENTRA60", "P|1||||CONTROL 00012 aa", "O|1|LOT12345H||^^^DIF|R", "R|1|^^^WBC|7.1|10^3/uL||N||F", "L|1|N");
                string[] r = run.Results();
                // The control level H is the last character of the barcode LOT12345H and is placed
                // in the patient id field.
                Assert.Matches(@"^P\|1\|\|H\|\|CONTROL 00012 aa\|+12$", r[1]);
                // The order id gets ten digits in front of the barcode, the specimen becomes BLD
                // and a fourteen-digit time is added.
                Assert.Matches(@"^O\|1\|\d{10}LOT12345H\|\|\^\^\^DIF\|R\|{10}BLD\|+\d{14}\|\|\|F$", r[2]);

                run.Order(Lis, "P|1|PID13|LAB13||Poe^Max||19700215|M|||||DR9^House", "O|1|S1313||^^^DIF\\^^^RET|S||20240105080000||||A||||BLD", "R|1|^^^WBC|1|x||N||F", "L|1|N");
                // The patient id and doctor are removed. Only DIF of the two tests is kept,
                // priority, action code and specimen are dropped along with the result record, and
                // the collection time stays.
                Assert.Equal(new[] { "H|\\^&", "P|1||LAB13||Poe^Max||19700215|M", "O|1|S1313||^^^DIF|||20240105080000", "L|1|N" }, run.Receive());
                Assert.Equal(kvStatusCode.Success, run.Status().StatusCode);
            }
        }

        [Fact]
        public void DSX_FlagJoinsTheTestCodeAndAQueriedOrderGoesOutOneTestPerOrder()
        {
            using (var run = new AstmRun("DSX", "QueryBased"))
            {
                run.Send("H|\\^&|||DSX", "P|1|PID15", "O|1|S1515||^^^HBSAG|R||||||Q||||SRM||||||||||F", "R|1|^^^HBSAG|0.35|IU/mL||POS||F", "R|2|^^^HCV|0.10|S/CO||FR||F", "L|1|N");
                string[] r = run.Results();
                // The flag POS of the first result joins its test code as HBSAG-POS, but the flag
                // FR of the second does not; the order's action code Q becomes N, and report type
                // F becomes O.
                Assert.Equal(new[] { "O|1|S1515||^^^HBSAG|R||||||N||||||||||||||O", "R|1|^^^HBSAG-POS|0.35|IU/mL||POS||F", "R|2|^^^HCV|0.10|S/CO||FR||F" }, r.Skip(2).Take(3));

                run.Order(Lis, "P|1|PID16|||Doe^Ann", "O|1|S1616||^^^HBSAG\\^^^HCV|R", "L|1|N");
                Thread.Sleep(1000);
                run.Send("H|\\^&|||DSX", "Q|1|S1616||^^^ALL||||||||O", "L|1|N");
                // The queried order goes out as one O record per test, numbered 1 and 2. The name
                // components are joined by a space, and the sample id is copied into the patient
                // record.
                Assert.Equal(new[] { "H|\\^&|||LIS^DSX-1DXC2422||||||||1", "P|1|PID16|S1616||Doe Ann", "O|1|S1616||^^^HBSAG", "O|2|S1616||^^^HCV", "L|1|N" }, run.Receive());
                Assert.Equal(kvStatusCode.Complete, run.Status().StatusCode);
            }
        }

        [Fact]
        public void Architect_FlagsAndResultTypesAreMappedAndAnUnknownQueryComesBackMarkedX()
        {
            using (var run = new AstmRun("Architect", "QueryBased"))
            {
                run.Send("H|\\^&|||ARCHITECT", "P|1", "O|1|S1919||^^^TSH|R||||||N", "R|1|^^^TSH^TSH^UNDILUTED^^^^^F|5.9|uIU/mL||HIGH||F", "R|2|^^^TSH^TSH^UNDILUTED^^^^^I|Reactive|||N||F", "L|1|N");
                string[] r = run.Results();
                // Flag HIGH becomes H.
                Assert.Equal("R|1|^^^TSH^TSH^UNDILUTED^^^^^F|5.9|uIU/mL||H||F", r[3]);
                Assert.Equal("R|2|^^^ITSH^TSH^UNDILUTED^^^^^I|Reactive|||N||F", r[4]);

                run.Order(Lis, "P|1|PID19|||Moe^Lee||19650304|M", "O|1|S1920||^^^TSH|R", "L|1|N");
                Thread.Sleep(1000);
                run.Send("H|\\^&|||ARCHITECT", "Q|1|^S1920||^^^ALL||||||||O", "L|1|N");
                // In the answer, the priority gains a caret and a space, and the report type
                // becomes Q.
                Assert.Equal(new[] { "H|\\^&|||LIS||||||||1", "P|1|PID19|||Moe^Lee||19650304|M", "O|1|S1920||^^^TSH|R^ ||||||||||||||||||||Q", "L|1|N" }, run.Receive());
                Assert.Equal(kvStatusCode.Complete, run.Status().StatusCode);
                run.Send("H|\\^&|||ARCHITECT", "Q|1|^NOSUCH||^^^ALL||||||||O", "L|1|N");
                // An unknown sample's query comes back as a Q record, with its last field changed
                // from O to X.
                Assert.Equal("Q|1|^NOSUCH||^^^ALL||||||||X", run.Receive()[1]);
            }
        }

        [Fact]
        public void GenericASTM_LogsWhatTheDeviceSendsAndSendsRoutedResultsToIt()
        {
            int qualigenPort = FreePort();
            // Module Q runs on its own port, and the route row sends its results to T, whose
            // instrument receives them.
            using (var run = new AstmRun("GenericASTM", "Auto",
                Module("Q", "Qualigen", "Qualigen", "ServerSocket", "port_number", qualigenPort.ToString()),
                "insert into route values (1, 'Q', 'T', '')"))
            {
                run.Send("H|\\^&|||ANALYZER", "P|1", "O|1|S2323||^^^GLU", "R|1|^^^GLU|101|mg/dL", "L|1|N");
                // What the instrument sends to this translator can only be checked in the engine
                // log.
                Assert.True(run.Logged("O|1|S2323||^^^GLU"));
                using (var qualigen = Connect(qualigenPort))
                    EngineRun.Send(qualigen, "+4.22748, 2022/05/12 15:50:08, Qualigen, UM1, 203310, 2\r\n");
                // The comma-separated line arrives at T's instrument as an ASTM result. The value
                // loses its sign, the fifth field becomes the test code, and the time is written
                // as fourteen digits.
                Assert.Equal("R|1|^^^203310|4.22748|||N||F|||20220512155008", run.Receive()[3]);
                // The results of Q also reach the data server, and their header carries its
                // translator's name.
                Assert.Contains("Qualigen", run.Results()[0]);
            }
        }

        [Fact]
        public void Liasys330_FlagsAndStatusAreMappedAndAQueriedOrderGoesOutOneTestPerOrder()
        {
            using (var run = new AstmRun("Liasys330", "QueryBased"))
            {
                run.Send("H|\\^&|||LIASYS", "P|1", "O|1|S3030||^^^GLU|R||||||A||||0", "R|1|^^^GLU|101|mg/dL||E||V", "L|1|N");
                string[] r = run.Results();
                // Action code A becomes N, flag E is cleared and status V becomes F.
                Assert.Equal(new[] { "O|1|S3030||^^^GLU|R||||||N||||0", "R|1|^^^GLU|101|mg/dL||||F" }, r.Skip(2).Take(2));

                run.Order(Lis, "P|1|PID30|LAB30||Doe^Jon^Q^JR||19800101|M", "O|1|S3031||^^^GLU\\^^^CHOL|S||||||A||||URN", "L|1|N");
                Thread.Sleep(1000);
                run.Send("H|\\^&|||LIASYS", "Q|1|^S3031||^^^ALL||||||||O", "L|1|N");
                // The answer drops the name parts after the second one and puts specimen 1 in
                // place of URN. It sends each test as its own O record with report type O and ends
                // with L|1 alone.
                Assert.Equal(new[] { "H|\\^&", "P|1|PID30|LAB30||Doe^Jon||19800101|M", "O|1|S3031||^^^GLU|S||||||A||||1||||||||||O", "O|2|S3031||^^^CHOL|S||||||A||||1||||||||||O", "L|1" }, run.Receive());
                Assert.Equal(kvStatusCode.Complete, run.Status().StatusCode);

                // Two queued orders go out merged in one message, and each is done with then.
                run.Order(Lis, "P|1|PID31", "O|1|S3032||^^^GLU", "O|2|S3034||^^^CHOL", "L|1|N");
                run.Order(Lis, "P|1|PID32", "O|1|S3033||^^^GLU", "L|1|N");
                Thread.Sleep(1000);
                run.Send("H|\\^&|||LIASYS", "Q|1|^ALL||^^^ALL||||||||O", "L|1|N");
                // Both queued orders come back in one message, one P record each.
                Assert.Equal(2, run.Receive().Count(r => r.StartsWith("P|")));
                Assert.Equal(kvStatusCode.Complete, run.Status().StatusCode);
                // One Complete report for each of the two orders.
                Assert.Equal(kvStatusCode.Complete, run.Status().StatusCode);
            }
        }

        [Fact]
        public void SysmexXP_SampleIdFromTheInstrumentIdAndResultCodesFromTheExtraComponent()
        {
            using (var run = new AstmRun("SysmexXP", null))
            {
                run.Send("H|\\^&|||XP-300", "P|1", "O|1||^^          S3737^B|^^^^WBC\\^^^^RBC|||||||N||||||||||||||F", "R|1|^^^^WBC^1|7.2|10*3/uL||W||||LAB1  ||20240105101010", "L|1|N");
                string[] r = run.Results();
                // Sample id S3737 is the instrument-id field without its padding, and the two
                // tests become one CBC test with a full name.
                Assert.Matches(@"^O\|1\|S3737\|\|\^Complete Blood Count\^\^CBC\|+N\|+BLD\|+\d{14}\|\|\|F$", r[2]);
                // The result code gains WBC as a second component, flag W becomes A and LAB1 loses
                // its trailing spaces.
                Assert.Equal("R|1|^^^WBC^WBC^1|7.2|10*3/uL||A||F||LAB1||20240105101010", r[3]);
                run.Order(Lis, "P|1", "O|1|S1||^^^CBC", "L|1|N");
                // With no download_type row, this translator answers the order with Failure.
                Assert.Equal(kvStatusCode.Failure, run.Status().StatusCode);
            }
        }

        [Fact]
        public void DCAVantage_EachResultGetsItsOwnOrderAndQcTheLevelOfItsId()
        {
            using (var run = new AstmRun("DCAVantage", null))
            {
                run.Send("H|\\^&|||DCA Vantage", "P|1", "O|1||P1234^LOT77|^^^HbA1c|R||||||N||||N", "R|1|^^^HbA1c|5.8|%||N||F", "R|2|^^^ACR|12|mg/g||N||F", "L|1|N");
                // Two results under one order are split into two order and result pairs. Each
                // order is numbered in turn and carries its own test, every R is renumbered 1, and
                // P1234, the first component of the instrument id, fills the sample id field.
                Assert.Equal(new[] { "O|1|P1234|P1234^LOT77|^^^HbA1c|R||||||N||||||||||||||F", "R|1|^^^HbA1c|5.8|%||N||F",
                    "O|2|P1234|P1234^LOT77|^^^ACR|R||||||N||||||||||||||F", "R|1|^^^ACR|12|mg/g||N||F" }, run.Results().Skip(2).Take(4));
                run.Send("H|\\^&|||DCA Vantage", "P|1", "O|1||C02^LOT88|^^^HbA1c|R", "R|1|^^^HbA1c|9.1|%||N||F", "L|1|N");
                string[] qc = run.Results();
                // For the control id C02 the lot LOT88 with level H becomes the patient id, and
                // the order id becomes ten digits followed by H.
                Assert.Matches(@"^P\|1\|\|LOT88H\|+12$", qc[1]);
                Assert.Matches(@"^O\|1\|\d{10}H\|C02\^LOT88\|", qc[2]);
            }
        }

        [Fact]
        public void AsIsASTM_LogsWhatTheDeviceSendsAndCancelsOrders()
        {
            using (var run = new AstmRun("AsIsASTM", null))
            {
                run.Send("H|\\^&|||ANALYZER", "P|1", "O|1|S4343||^^^GLU", "R|1|^^^GLU|101|mg/dL", "L|1|N");
                // What this translator receives is only visible in the engine log.
                Assert.True(run.Logged("O|1|S4343||^^^GLU"));
                run.Order(Lis, "P|1", "O|1|S1||^^^GLU", "L|1|N");
                // The order is cancelled, and no results message has reached the data server at
                // any point in the run.
                Assert.Equal(kvStatusCode.SC_CANCELLED, run.Status().StatusCode);
                Assert.False(run.Got<xwmResults>());
            }
        }
    }
}
