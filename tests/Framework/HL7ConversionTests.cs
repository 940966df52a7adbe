// Tests of the ASTM<->HL7 conversions (xHL7Conversions) as the translators call them.
using System.Linq;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests.Framework
{
    public class HL7ConversionTests
    {
        /// <summary>
        /// Serializes into a new buffer and reads back as text exactly the length that was written.
        /// </summary>
        static string Text(xAstmStorage storage_)
        {
            var pb = new PacketBuffer();
            return pb.GetRangeCopyAsString(0, storage_.Serialize(pb).Length);
        }

        [Fact]
        public void OruBecomesThePatientOrderAndResultRecordsSentToTheInstrument()
        {
            // Converted with null parameters and module, unlike AstmToHl7 below.
            xAstmStorage astm = new xHL7Conversions().HL7ToAstm(HL7Tests.Parse(HL7Tests.Oru), null, null);

            string[] records = Text(astm).Split('\r');
            // The patient record carries both PID ids, the number from PID-19 in field 5, and the
            // birth date unchanged.
            Assert.Equal("P|1|EXT123|INT456|123-45-6789|Doe^John^Q||19800101000000|M", records[1]);
            Assert.Equal("O|1|PL1||^Complete blood count^^CBC|||||||N||||BLD|D2^Order^Olga||||||20240102080000|||F", records[2]);
            // The HL7 \T\ becomes &, which is escaped again as &E&. The range "12-16" becomes "12
            // to 16^-", and the abnormal repeats "N~H" become components "N^H".
            Assert.Equal("R|1|^Hemoglobin &E& Hct^^718-7|13.5|g/dL|12 to 16^-|N^H||F||T1|20240102095000|20240102095000", records[3]);
            Assert.Equal("R|2|^RBC^^789-8|4.5|10*6/uL|4.2 to 5.4^-|||F", records[4]);
        }

        [Fact]
        public void AstmOrderBecomesOrcAndObrWithTheMappedTestCode()
        {
            // A test code mapping for module LiteDM, from GLU to 2345-7 described as Glucose.
            TestDb.Open("insert into map (module_name, map_type, src_code, dst_code, dst_description) values ('LiteDM', 'T', 'GLU', '2345-7', 'Glucose')");
            var astm = new xAstmStorage();
            Assert.True(astm.Deserialize(new PacketBuffer(PacketEncoding.GetBytes(
                "H|\\^&|||HOST\rP|1|PRAC1|LAB1||Doe^John||19800101|M\rO|1|SID1||^^^GLU|R||||||N||||||||||||||O\rL|1|N\r"), false)));

            xHL7Storage hl7 = new xHL7Conversions().AstmToHl7(astm, new xParamDictionary(), new xModule { module_name = "LiteDM" });

            string[] segments = HL7Tests.Text(hl7).Split('\r');
            Assert.StartsWith("MSH|^~\\&|prineTia|Lab|", segments[0]);
            Assert.Equal("ORC||SID1", segments.Single(s => s.StartsWith("ORC")));
            // The OBR carries the mapped code and its description, followed by L.
            Assert.Equal("OBR|1|SID1||2345-7^Glucose^L|||||||||||||||||||||F", segments.Single(s => s.StartsWith("OBR")));
        }
    }
}
