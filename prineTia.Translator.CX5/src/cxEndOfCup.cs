/*
 * Parses a bracketed end-of-cup frame into a new cxEndOfCup, keeping the two characters after the
 * closing bracket as its checksum.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace prineTia.Translator.CX5
{
    //----------------------------------------------------------
    public class cxEndOfCup
    {
        public string deviceid;
        public string stream;
        public string function;
        public string completedD;
        public string completedT;
        public string accession;
        public string sampleId;
        public string sector;
        public string cupNo;

        public string checkSum;

        //----------------------------------------------------------
        public cxEndOfCup deSerialize(string sdata_)
        {

            sdata_ = sdata_.Remove(sdata_.IndexOf('['), 1);

            int i = sdata_.IndexOf(']');
            sdata_ = sdata_.Remove(sdata_.IndexOf(']'), 1);

            cxEndOfCup result = new cxEndOfCup();

            result.checkSum = sdata_.Substring(i, 2);
            sdata_ = sdata_.Substring(0, i);

            string[] td = sdata_.Split(new char[] { ',' });

            int client = 0;

            Type t = typeof(cxEndOfCup);
            FieldInfo[] fields = t.GetFields();
            // Reflection assigns one token per public field, in the order GetFields yields them,
            // and stops at checkSum; the nine fields before it take tokens 0 to 8, so the frame
            // needs at least nine tokens, and any extra tokens are ignored.
            foreach (FieldInfo fi in fields)
            {
                if (fi.Name == "checkSum")
                    break;
                fi.SetValue(result, td[client++]);
            }

            return result;

        }

    }
}
