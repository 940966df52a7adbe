// The ASTM translators 044-084 of part 2 in the engine: results from the instrument to the stand-in
// data server after each translator's rules, orders from the stand-in to the instrument in the
// translator's download_type, and the rules they share.
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests.Translators.Astm2
{
    public class Astm2Tests : IClassFixture<Astm2Engine>
    {
        readonly Astm2Engine E;

        public Astm2Tests(Astm2Engine engine_)
        {
            E = engine_;
        }

        /// <summary>
        /// Builds a host order message of four records: a header with sender LIS, the given patient
        /// and order records, and the terminator L|1|N. order_ may carry several O records joined
        /// by carriage returns, as the one-order-per-test case passes two.
        /// </summary>
        static string[] Order(string patient_, string order_) => new[] { "H|\\^&|||LIS", patient_, order_, "L|1|N" };

        /// <summary>
        /// Builds what an instrument sends to ask for orders: a header naming INST, a Q record
        /// whose range field is range_ with the test field ^^^ALL, and a terminator. Two specimens
        /// are asked for by joining them with the backslash repeat delimiter, for example
        /// ^S47A\^S47B.
        /// </summary>
        static string[] Query(string range_) => new[] { "H|\\^&|||INST", "Q|1|" + range_ + "||^^^ALL", "L|1|N" };

        [Fact]
        public void Abaxis044_TakesThePracticeIdAsSpecimenAndTheOrderTimeAsCompletion()
        {
            string astm = E.Results("Abaxis", 1, "H|\\^&|||Abaxis|||||||P", "P|1|PID123|LAB9", "O|1|S1||^^^CMP:13||20240102100000",
                "R|1|^^^ALB|4.1|g/dL||N||F||||20240102101500", "L|1|N").Single();
            // The practice ID from the P record becomes the O record's specimen and the :13 suffix
            // is cut from the test code. The action code becomes N, and the result record's
            // completion time is replaced by the order record's time.
            Assert.Contains("|00\rO|1|PID123||^^^CMP||20240102100000|||||N\rR|1|^^^ALB|4.1|g/dL||N||F||||20240102100000\r", astm);
        }

        [Fact]
        public void Pentra400_045_MapsSpecimenAndStatus_ReadsTheControlLot_DownloadsAtOnce()
        {
            string astm = E.Results("Pentra400", 1, "H|\\^&|||Pentra400|||||||P", "P|1||PAT1", "O|1|S44||^^^GLU|||||||||||2",
                "R|1|^^^GLU|5.4|mmol/L||N||M", "L|1|N").Single();
            Assert.Contains("|URN|", astm);
            Assert.Contains("\rR|1|^^^GLU|5.4|mmol/L||N||F\r", astm);
            // Processing ID Q in the header marks a control run. The control's lot, the fifth
            // component of the specimen field, must land in the P record's patient ID field.
            astm = E.Results("Pentra400", 1, "H|\\^&|||Pentra400|||||||Q", "P|1", "O|1|^^^^CONTROL N^LOT1234||^^^GLU",
                "R|1|^^^GLU|5.1|mmol/L||N||M", "L|1|N").Single();
            Assert.Contains("\rP|1||LOT1234", astm);

            // Download is given only an order and no query, so the order goes to the instrument
            // unasked. The expected records show the header cut to its first two fields, priority
            // R dropped, URN coded back as 2, action N, and the patient record passed unchanged.
            List<string> got = E.Download("Pentra400", Order("P|1||PAT1||DOE^JANE||19800101|F", "O|1|S45||^^^GLU|R||20240102090000||||||||URN"));
            Assert.Equal(new[] { "H|\\^&", "P|1||PAT1||DOE^JANE||19800101|F", "O|1|S45||^^^GLU|||20240102090000||||N||||2", "L|1|N" }, got);
            Assert.Equal(1, E.Statuses("Pentra400", kvStatusCode.Complete));
        }

        [Fact]
        public void Panther047_MapsFlagsPerResult_AnswersAQueryForTwoSpecimens()
        {
            string astm = E.Results("Panther", 1, "H|\\^&|||Panther|||||||P", "P|1||PAT47", "O|1|S47||^^^HIV|||||||N",
                "R|1|^^^HCV^^^^^^^F|12.5|S/CO||HIGH||F", "R|2|^^^HAV^^^^^^^F|0.1|S/CO||N||F", "O|2|S47||^^^CT|||||||N", "L|1|N").Single();
            Assert.Contains("\rR|1|^^^HCV^^^^^^^F|12.5|S/CO||H||F\rR|2|^^^HAV^^^^^^^F|0.1|S/CO||||F\r", astm);
            Assert.Contains("\rR|1|^^^CT^^^^F||||I||F\r", astm);

            List<string> got = E.Download("Panther", Order("P|1|MRN47|||DOE^ANN||19750505|F", "O|1|S47A||^^^HIV"), Query("^S47A\\^S47B"));
            // The specimen that has an order is answered with its test and report type Q. The
            // specimen with no order still gets an O record, ending in Y.
            Assert.Single(got, r => r.StartsWith("O|1|S47A||^^^HIV|R|") && r.EndsWith("|Q"));
            Assert.Single(got, r => r.StartsWith("O|1|S47B|") && r.EndsWith("|Y"));
            Assert.Equal(1, E.Statuses("Panther", kvStatusCode.Complete));
            AstmInstrument.Send(E.Client("Panther"), Query("^S47A"));     // a downloaded order is done with
            Assert.EndsWith("L|1|I", string.Join("\r", AstmInstrument.Receive(E.Client("Panther"))));
        }

        [Fact]
        public void Vitros250_048_MapsFlagsAndSpecimen_DownloadsCodedTestsOnQuery()
        {
            string astm = E.Results("Vitros250", 1, "H|\\^&|||VITROS250|||||||P", "P|1|MRN48", "O|1|S48||^^^GLU|||||||X||||5",
                "R|1|^^^GLU|180|mg/dL||^1^0||F", "R|2|^^^NA|NO RESULT|mmol/L||^9^0||F", "L|1|N").Single();
            // Flag ^1^0 becomes H and ^9^0 becomes A. The value NO RESULT is cleared, action X
            // becomes N, and coded specimen 5 becomes PLA.
            Assert.Contains("\rO|1|S48||^^^GLU|||||||N||||PLA\rR|1|^^^GLU|180|mg/dL||H||F\rR|2|^^^NA||mmol/L||A||F\r", astm);

            List<string> got = E.Download("Vitros250", Order("P|1|MRN48", "O|1|S49||^^^GLU\\^^^NA|R||||||||||SRM"), Query("^S49"));
            // got[2] is the O record after header and patient. Each repeated test is rewritten in
            // the instrument's coded form with the 1.0 factors, and specimen SRM becomes 4.
            Assert.Equal("O|1|S49||^^^1.0+GLU+1.0\\^^^NA+1.0|R||||||||||4", got[2]);
        }

        [Fact]
        public void Act2Diff052_MakesPatientSamplesCbc_RefusesOrders()
        {
            string astm = E.Results("Act2Diff", 1, "H|\\^&|||ACT2DIFF|||||||P", "P|1", "O|1|S52||^^^DIF",
                "R|1|^^^WBC|7.5|10^3/uL||N||F", "L|1|N").Single();
            // The regex lets the + quantifiers absorb a varying run of empty fields. It requires
            // test DIF replaced by CBC, specimen BLD, a fourteen-digit timestamp filled in, and
            // report type F.
            Assert.Matches("\rO\\|1\\|S52\\|\\|\\^\\^\\^CBC\\|+BLD\\|+\\d{14}\\|\\|\\|F\r", astm);

            E.SendOrder("Act2Diff", Order("P|1|MRN52", "O|1|S53||^^^CBC"));
            // This translator takes no orders, so one order sent to it must produce exactly one
            // Error status.
            Assert.Equal(1, E.Statuses("Act2Diff", kvStatusCode.Error));
        }

        [Fact]
        public void Pictus053_MapsSpecimenAndClearsNoValue_DownloadsAtOnce()
        {
            string astm = E.Results("Pictus", 1, "H|\\^&|||PICTUS|||||||P", "P|1|MRN53|||||||||||DR7^HOUSE", "O|1|S53||^^^ALT|||||||X||||1",
                "R|1|^^^ALT|35|U/L||N||F", "R|2|^^^AST|N/A|U/L||H||R", "L|1|N").Single();
            // Only the second component of the physician field survives, action X becomes N, and
            // specimen 1 becomes SRM. The N/A value is cleared, and the rest of that result
            // record, its H flag and R status, is dropped with it.
            Assert.Contains("\rP|1|MRN53|||||||||||^HOUSE\rO|1|S53||^^^ALT|||||||N||||SRM\rR|1|^^^ALT|35|U/L||N||F\rR|2|^^^AST||U/L\r", astm);

            List<string> got = E.Download("Pictus", Order("P|1|MRN53|||DOE^EVE||19900303|F|||||DR7^HOUSE", "O|1|S53||^^^ALT|R|20240102080000|||||||||PLA"));
            // The patient record is cut after the sex field, dropping the physician. The order
            // time is copied into the collection time, the action becomes A, and PLA is coded as
            // 2.
            Assert.Equal(new[] { "H|\\^&|||LIS", "P|1|MRN53|||DOE^EVE||19900303|F", "O|1|S53||^^^ALT|R|20240102080000|20240102080000||||A||||2", "L|1|N" }, got);
            Assert.Equal(1, E.Statuses("Pictus", kvStatusCode.Success));
        }

        [Fact]
        public void Liaison058_ClearsNoValue_AnswersEachSpecimenOfAQuery()
        {
            string astm = E.Results("Liaison", 1, "H|\\^&|||LIAISON|||||||P", "P|1|MRN58", "O|1|S58||^^^TSH|||||||Q||||Serum",
                "R|1|^^^TSH|2.1|uIU/mL||N||F", "R|2|^^^FT4|Cancelled|ng/dL||||X", "L|1|N").Single();
            // The value Cancelled is cleared and its X status kept. The O record loses its
            // specimen field, and action Q becomes N.
            Assert.Contains("\rO|1|S58||^^^TSH|||||||N\rR|1|^^^TSH|2.1|uIU/mL||N||F\rR|2|^^^FT4||ng/dL||||X\r", astm);

            // SendOrder only places the S58 order with the engine. The query that follows asks for
            // both S58 and S59, so that order is answered from what was stored before.
            E.SendOrder("Liaison", Order("P|1|MRN58|LAB58||DOE^AL||19850707|M|||||DR3^WHO", "O|1|S58||^^^TSH|R||||||||||SRM||||||||||F"));
            List<string> got = E.Download("Liaison", Order("P|1|MRN59", "O|1|S59||^^^TSH"), Query("^S58\\^S59"));
            Assert.Equal(new[] { "H|\\^&|||LIS", "P|1|MRN58|||DOE^AL||19850707|M", "O|1|S58||^^^TSH|R||||||A", "L|1|F" }, got);
            Assert.Equal("O|1|S59||^^^TSH|||||||A", AstmInstrument.Receive(E.Client("Liaison"))[2]);
            Assert.Equal(2, E.Statuses("Liaison", kvStatusCode.Success, 2));
        }

        [Fact]
        public void Liasys450_060_MapsFlagAndStatus_AnswersAllWithOneOrderPerTest()
        {
            string astm = E.Results("Liasys450", 1, "H|\\^&|||LIASYS|||||||P", "P|1|MRN60", "O|1|S60||^^^GLU|||||||A",
                "R|1|^^^GLU|250|mg/dL||E||V", "L|1|N").Single();
            // Flag E is dropped, result status V becomes F, and action A becomes N.
            Assert.Contains("\rO|1|S60||^^^GLU|||||||N\rR|1|^^^GLU|250|mg/dL||||F\r", astm);

            List<string> got = E.Download("Liasys450", Order("P|1|MRN60|LAB60||DOE^MAX^Q^JR||19550505|M", "O|1|S60||^^^GLU\\^^^CHOL|R||||||||||URN\rO|2|S60B||^^^ALB|R||||||||||URN"), Query("ALL"));
            Assert.Single(got, r => r.StartsWith("P|"));
            // The name keeps only its first two components, and the record is padded with empty
            // fields and a trailing space.
            Assert.Equal("P|1|MRN60|LAB60||DOE^MAX||19550505|M|||||||||||||||||||||||||| ", got[1]);
            // The first O record's two repeated tests become two O records, one per test, each
            // with coded specimen 1^ and report type F. Both records keep specimen S60.
            Assert.Equal(new[] { "O|1|S60||^^^GLU|||||||||||1^ ||||||||||F||||| ", "O|2|S60||^^^CHOL|||||||||||1^ ||||||||||F||||| " }, got.Skip(2).Take(2));
            Assert.Equal(1, E.Statuses("Liasys450", kvStatusCode.Success));
        }

        [Fact]
        public void AccessII071_MapsSpecimenAndAddsTheInterpretation_DownloadsAtOnce()
        {
            string astm = E.Results("AccessII", 1, "H|\\^&|||ACCESS|||||||P", "P|1|MRN71", "O|1|S71||^^^HCG|||||||Q||||Serum",
                "R|1|^^^HCG^1|5.2^Negative|mIU/mL||N||F", "L|1|N").Single();
            // The interpretation component of the value is added as a second result record for the
            // test with the -I suffix. The original record keeps the combined value.
            Assert.Contains("\rO|1|S71||^^^HCG|||||||N||||SRM\rR|1|^^^HCG^1|5.2^Negative|mIU/mL||N||F\rR|2|^^^HCG-I^1|Negative|mIU/mL||N||F\r", astm);

            List<string> got = E.Download("AccessII", Order("P|1|MRN71|LAB71||DOE^KIM||19880808|F|||||DR9^GREY", "O|1|S71||^^^HCG|R||||||||||SRM||||||||||F"));
            // SRM is spelled out as Serum and the terminator is F. Lab ID and physician are
            // dropped from the patient record.
            Assert.Equal(new[] { "H|\\^&|||LIS", "P|1|MRN71|||DOE^KIM||19880808|F", "O|1|S71||^^^HCG|R||||||A||||Serum", "L|1|F" }, got);
            Assert.Equal(1, E.Statuses("AccessII", kvStatusCode.Success));
        }

        [Fact]
        public void Pictus400_080_PostsOneMessagePerSpecimen_DownloadsOnQuery()
        {
            // The count 2 matches the two O records in the upload. Each specimen is posted as its
            // own message, read as astm[0] and astm[1].
            List<string> astm = E.Results("Pictus400", 2, "H|\\^&|||PICTUS400|||||||P", "P|1|MRN80|||DOE^RAY",
                "O|1|S80|I80|^^^ALB|R||||||X||||Serum", "R|1|^^^ALB|4.2|g/dL||N||F||||20240102101010",
                "O|2|S81|I81|^^^TP|R||||||N||||Urine", "R|1|^^^TP|N/A|g/dL||Z||Q||||20240102101111", "L|1|N");
            Assert.Contains("\rO|1|S80|I80|^^^ALB|R||||||N||||SRM\rR|1|^^^ALB|4.2|g/dL||N||F||||20240102101010\r", astm[0]);
            Assert.Contains("\rO|1|S81|I81|^^^TP|R||||||N||||URN\rR|1|^^^TP||g/dL||||||||20240102101111\r", astm[1]);

            List<string> got = E.Download("Pictus400", Order("P|1|MRN80|||DOE^RAY||19700707|M", "O|1|S82||^^^ALB|R||||||||||PLA"), Query("^S82"));
            // Skip(1) leaves out the header. The name's component separator becomes a comma and
            // space, priority R is dropped, and PLA is spelled out as Plasma.
            Assert.Equal(new[] { "P|1|MRN80|||DOE, RAY||19700707|M", "O|1|S82||^^^ALB|||||||||||Plasma", "L|1|N" }, got.Skip(1));
            Assert.Equal(1, E.Statuses("Pictus400", kvStatusCode.Complete));
        }

        [Fact]
        public void SysmexXS084_TakesTheSampleFromO4AndDropsScattergrams_DownloadsAtOnce()
        {
            string astm = E.Results("SysmexXS", 1, "H|\\^&|||XS-1000i||||||||E1394-97", "P|1|||PAT84", "O|1||^^ S84^B|^^^^WBC|||||||N||||||||||||||F",
                "R|1|^^^^RBC^1|3.1|10*6/uL||W||||TECH1 ||20240102101010", "R|2|^^^^SCAT_DIFF^1|PNG&R&xs.png|||N", "L|1|N").Single();
            // The P record puts PAT84 in both the third and fifth fields. The specimen is taken
            // from the third component of the O record's fourth field with its space trimmed. The
            // test code is rewritten, flag W becomes A, and the technician is trimmed. L must
            // follow R|1 directly, so the scattergram record is dropped.
            Assert.Matches("\rP\\|1\\|PAT84\\|\\|PAT84\rO\\|1\\|S84\\|\\|\\^\\^\\^CBC\\|+N\\|+BLD\\|+\\d{14}\\|\\|\\|F\rR\\|1\\|\\^\\^\\^RBC\\^RBC\\^1\\|3.1\\|10\\*6/uL\\|\\|A\\|\\|F\\|\\|TECH1\\|\\|20240102101010\rL", astm);

            List<string> got = E.Download("SysmexXS", Order("P|1|MRN84|||DOE^LEE||20000202|F", "O|1|S84||^^^CBC|R||||||||||BLD"));
            // The header carries the E1394-97 version. The patient ID moves to the fifth field,
            // and the O record puts the specimen in the fourth field as ^^S84^B. The test is
            // written as ^^^^CBC, with action N and report type Q.
            Assert.Equal(new[] { "H|\\^&|||LIS||||||||E1394-97", "P|1|||MRN84|DOE^LEE||20000202|F|||||||||||||||||^^^ |||||||||",
                "O|1|^^S84^B||^^^^CBC|R||||||N||||||||||||||Q", "L|1|N" }, got);
            Assert.Equal(1, E.Statuses("SysmexXS", kvStatusCode.Success));
        }

        [Theory]
        [InlineData("Pentra400", "H|\\^&\rL|1|I")]
        [InlineData("Panther", "L|1|I")]
        [InlineData("Pictus", "H|\\^&\rL|1|I")]
        [InlineData("Liaison", "H|\\^&\rL|1|I")]
        [InlineData("AccessII", "H|\\^&\rL|1|F")]
        [InlineData("Pictus400", "\rL|1|I")]
        [InlineData("SysmexXS", "O|1|^S99^S99^B|||||||||||||||||||||||Y\rL|1|N")]
        [InlineData("Vitros250", null)]
        [InlineData("Liasys450", null)]
        public void AQueryForASpecimenWithNoOrderGetsTheTranslatorsEmptyAnswer(string name_, string end_)
        {
            TcpClient c = E.Client(name_);
            AstmInstrument.Send(c, Query("^S99^S99^B"));
            // A null end_ means the translator sends no answer to an unknown specimen. The test
            // waits two seconds and requires that no byte arrived in that time.
            if (end_ == null)
            {
                System.Threading.Thread.Sleep(2000);
                Assert.Equal(0, c.Available);
                return;
            }
            // Records are joined with carriage returns, so end_ may span the last records of the
            // answer.
            Assert.EndsWith(end_, string.Join("\r", AstmInstrument.Receive(c)));
        }

        [Theory]
        [InlineData("Pictus")]
        [InlineData("Liaison")]
        public void AnEmptyAnswerTheInstrumentNaksDoesNotHoldUpTheNextAnswer(string name_)
        {
            TcpClient c = E.Client(name_);
            AstmInstrument.Send(c, Query("^S97^S97^B"));
            NetworkStream s = c.GetStream();
            // The test does the instrument's side of the establishment by hand: read the engine's
            // ENQ, accept with ACK, then refuse every frame.
            Assert.Equal(AstmInstrument.ENQ, s.ReadByte());
            s.WriteByte(AstmInstrument.ACK);
            NakEveryFrame(s);
            // The same query asked again must get the full empty answer, so the refused answer
            // must not block the line.
            AstmInstrument.Send(c, Query("^S97^S97^B"));
            Assert.EndsWith("H|\\^&\rL|1|I", string.Join("\r", AstmInstrument.Receive(c)));
        }

        [Fact]
        public void AnUploadOnlyTranslatorRefusesOrdersWithAStatus()
        {
            E.SendOrder("Pentra400-U", Order("P|1|MRN1", "O|1|S1||^^^GLU"));
            E.SendOrder("Liasys450-U", Order("P|1|MRN1", "O|1|S1||^^^GLU"));
            // The two upload-only variants refuse differently: one reports Error and the other
            // Failure.
            Assert.Equal(1, E.Statuses("Pentra400-U", kvStatusCode.Error));
            Assert.Equal(1, E.Statuses("Liasys450-U", kvStatusCode.Failure));
        }

        [Fact]
        public void AnOrderTheInstrumentNaksGetsAFailureStatus()
        {
            E.SendOrder("AccessII", Order("P|1|MRN72", "O|1|S72||^^^HCG"));
            NetworkStream s = E.Client("AccessII").GetStream();
            Assert.Equal(AstmInstrument.ENQ, s.ReadByte());
            s.WriteByte(AstmInstrument.ACK);
            NakEveryFrame(s);
            // A refused order is reported as a Failure status rather than left waiting.
            Assert.Equal(1, E.Statuses("AccessII", kvStatusCode.Failure));
        }

        // Answers every frame of the message on the line with NAK, up to its EOT.
        static void NakEveryFrame(NetworkStream s)
        {
            int b;
            // An ASTM frame ends with CR LF after its checksum, so each LF marks the end of one
            // frame to refuse. The loop stops at the EOT that closes the message.
            while ((b = s.ReadByte()) != AstmInstrument.EOT)
                if (b == AstmInstrument.LF)
                    s.WriteByte(AstmInstrument.NAK);
        }
    }
}
