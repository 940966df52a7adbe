/*
 * Builds the outgoing CX5 order frame for a queued ASTM message from the first order of its first
 * patient. The text is a bracket-enclosed, comma-separated run of fixed-width fields that starts
 * with a constant prefix and ends with the test codes. The returned PacketBuffer follows that text
 * with its checksum in hex and a CR LF.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using prineTia.Framework;

namespace prineTia.Translator.CX5
{
    //----------------------------------------------------------
    public class cxOrder
    {
        public PacketBuffer serialize(xAstmQueueEntry msg)
        {

            StringBuilder sbd = new StringBuilder();
            sbd.Append("[");
            sbd.Append("00,701,01,00,00,0,RO,");

            xAstmStorage s = msg.Storage;
            xAstmPatient p = s.Header.Patients[0];
            xAstmOrder o = p.Orders[0];

            // Specimen types other than the four mapped below fall back to SE, the same code as
            // SRM.
            string st = "SE";

			switch (o.f16_SpecimenDescriptor.c01_SpecimenType)
			{
				case "SRM":
					st = "SE";
					break;

				case "PLA":
					st = "PL";
					break;

				case "URN":
					st = "UR";
					break;

				case "CSF":
					st = "SF";
					break;

            }

            sbd.Append(st +",");              // Specimen Type [2]
            // Only the first specimen id is sent; it is padded to 11 but not cut, unlike the name
            // fields below.
            sbd.Append(o.f03_SpecimenIds[0].PadRight(11,' ') + ",");        // Sample Id [11]
            sbd.Append(" ".PadRight(20, ' ') + ",");        // Accession Number [20]
            sbd.Append(" ".PadRight(25, ' ') + ",");        // Spare [25]
            sbd.Append(" ".PadRight(25, ' ') + ",");        // PatFullName(ignored) [25]

            // Padding and then taking a Substring gives exactly 18 characters whatever the input
            // length.
            sbd.Append(p.f06_Patient.c01_LastName.PadRight(18,' ').Substring(0, 18) + ",");  // add to the serializer   [Max 18 chars]
            sbd.Append(p.f06_Patient.c02_FirstName.PadRight(15, ' ').Substring(0, 15) + ","); // add to the serializer   [Max 15 chars]
            // Writes a space back into the patient record when the initial is empty, so
            // Substring(0, 1) has a character to take.
            if (p.f06_Patient.c03_Initial == string.Empty)
                p.f06_Patient.c03_Initial = " ";
            sbd.Append(p.f06_Patient.c03_Initial.Substring(0, 1) + ",");                    // add to the serializer   [Max 1 chars]

            sbd.Append(p.f03_PracticeId.PadRight(12,' ') + ",");            // PatId1 (ignored) [12]
 
            string doctor = " ";
            // Without a physician the doctor slot is all spaces; otherwise the last and first
            // names are joined by a space and cut to 18.
            if (p.f14_Physicians.Count > 0)
            {
                // required for doctor
                doctor = p.f14_Physicians[0].c02_LastName + " " + p.f14_Physicians[0].c03_FirstName;
            }
            sbd.Append(doctor.PadRight(18, ' ').Substring(0, 18) + ",");  // 18 Chars mx

            string drawD = " ";
            string drawT = " ";
            // DateTime.MinValue marks an unset collection time and leaves both slots blank; HHmm
            // gives 24-hour time with no separator.
            if (o.f08_SpecimenCollectionTimestamp != DateTime.MinValue)
            {
                drawD = o.f08_SpecimenCollectionTimestamp.ToString("ddMMyy");
                drawT = o.f08_SpecimenCollectionTimestamp.ToString("HHmm");
            }

            sbd.Append(drawD.PadRight(6, ' ') + ",");  // DrawD [6]    "ddmmyy"
            sbd.Append(drawT.PadRight(4, ' ') + ",");  // DrawT [4]    "hhmm"
            
            sbd.Append(" ".PadRight(20, ' ') + ",");        // Location indicated as undefined [20]


            // Blank slots of three and one characters sit between location and date of birth.
            sbd.Append("   ,");

            sbd.Append(" ,");

            string dob = " ";
            if (p.f08_DOB != DateTime.MinValue)
                dob = p.f08_DOB.ToString("ddMMyy");

            sbd.Append(dob.PadRight(6, ' ') + ",");                              // dob dd mm yy  6 characters max
            sbd.Append(p.f09_Sex + ",");                             // sex m f u   1 characters max
            sbd.Append(" ".PadRight(25, ' ') + ",");                            // pat comments [25]

            sbd.Append(" ".PadRight(7, ' ') + ",");     // Timed Urine Volume   [7]
            sbd.Append(" ".PadRight(4, ' ') + ",");     // Timed Urine Period   [4]
            sbd.Append(" ".PadRight(4, ' ') + ",");     // Timed Urine Creat    [4]
            sbd.Append(" ".PadRight(6, ' ') + ",");     // Timed Urine Area     [6]

            List<string> codes = new List<string>();
            foreach (xAstmTestInfo ob in o.f05_TestIds)
            {
                // Each entry is the code padded to four plus ",0", so one test adds two tokens;
                // the later PadRight(4) never changes these strings of six or more characters.
                string s1 = ob.c04_TestCode.PadRight(4, ' ') + ",0";
                codes.Add(s1);


            }

            // For two tests the count is "002", giving for example "002,GLU ,0,NA  ,0]".
            sbd.Append(codes.Count.ToString().PadLeft(3, '0') + ",");           // nn codes
            for (int i = 0; i < codes.Count - 1; i++)      // [4 each]
            {
                sbd.Append(codes[i].PadRight(4, ' ') + ",");
            }
            // At least one test id is needed, because the last entry is written apart to close the
            // frame with ']' instead of a comma.
            sbd.Append(codes[codes.Count-1].PadRight(4, ' ') + "]");     // last one has no comma


            string bf = sbd.ToString();

            PacketBuffer res = new PacketBuffer();

            res.WriteString(bf);
            // The checksum covers only the frame text written so far, from '[' through ']'.
            res.WriteString(xAstmUtil.ByteToHexString(QuaritoCX5.CxChecksum(res.RawUnsafeBuffer, 0, res.Length)));
            res.Write((byte)13);
            res.Write((byte)10);

            
           return res;


        }


    }
}
