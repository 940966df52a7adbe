/*
 * Parses a bracketed, comma-separated cup header frame into a new cxCupHeader, keeping the two
 * characters after the closing bracket as its checksum. Reflection fills one token per public
 * field until it reaches codes, and then numberTests says how many further tokens are test codes.
 */
using System;
using System.Collections.Generic;
using prineTia.Framework;
using System.Reflection;

namespace prineTia.Translator.CX5
{
    //----------------------------------------------------------
    public class cxCupHeader
    {
        public string deviceid;
        public string stream;
        public string function;
        public string startD;
        public string startT;
        public string accession;
        public string printType;
        public string sector;
        public string cupNo;
        public string testType;
        public string future;
        public string sampleType;
        public string sampleId;
        public string controlName;
        public string sampleComment1;
        public string sampleComment2;
        public string lastName;
        public string firstName;
        public string middleInitial;
        public string patientID;
        public string doctor;
        public string drawD;
        public string drawT;
        public string location;
        public string age;
        public string ageUnits;
        public string DOB;
        public string sex;
        public string patientComments;
        public string timedUrineVolume;
        public string timedUrinePeriod;
        public string timedUrineCreat;
        public string timedUrineArea;
        public string numberTests;
        public List<string> codes;

        public string checkSum;
        //----------------------------------------------------------
        public cxCupHeader deSerialize(string sdata_)
        {

            sdata_ = sdata_.Remove(sdata_.IndexOf('['), 1);

            // i is taken after '[' is gone, so once ']' is also removed the checksum starts at i;
            // for "[a,b]C3", i is 3, the text becomes "a,bC3", the checksum is "C3" and the fields
            // are "a,b".
            int i = sdata_.IndexOf(']');
            sdata_ = sdata_.Remove(sdata_.IndexOf(']'), 1);

            cxCupHeader result = new cxCupHeader();

            result.checkSum = sdata_.Substring(i, 2);
            sdata_ = sdata_.Substring(0, i);

            string[] td = sdata_.Split(new char[] { ',' });

            int client = 0;

            Type t = typeof(cxCupHeader);
            FieldInfo[] fields = t.GetFields();
            // Fields are filled in the order GetFields yields them; stopping at codes also skips
            // checkSum, which is declared after it, and adding or reordering fields above codes
            // shifts every later token.
            foreach (FieldInfo fi in fields)
            {
                if (fi.Name == "codes")
                    break;
                fi.SetValue(result, td[client++]);
            }
            result.codes = new List<string>();
            // For a numberTests of "003", the three tokens after the last header field become
            // codes, each padded to four characters.
            for (int j = client; j < client + Convert.ToInt32(result.numberTests); j++)
                result.codes.Add(td[j].PadRight(4, ' '));

            return result;

        }


    }
}
