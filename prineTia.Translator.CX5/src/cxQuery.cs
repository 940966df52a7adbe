/*
 * Parses a bracketed host query frame, keeping its checksum and the non-blank sample ids it
 * carries.
 */
using System;
using System.Collections.Generic;
using prineTia.Framework;

namespace prineTia.Translator.CX5
{
    //----------------------------------------------------------
    public class cxQuery
    {
        public string deviceid;
        public string stream;
        public string function;
        public List<string> sampleIds;
        public string checkSum;
        /// <summary>
        /// Fills this instance; device, stream and function are constants rather than tokens from
        /// the frame.
        /// </summary>
        public void deSerialize(string sdata_)
        {
            sdata_ = sdata_.Remove(sdata_.IndexOf('['), 1); // remove [
            int i = sdata_.IndexOf(']');                  // remove suffix
            sdata_ = sdata_.Remove(sdata_.IndexOf(']'), 1); // remove ]

            checkSum = sdata_.Substring(i, 2); // make checksum
            sdata_ = sdata_.Substring(0, i);   // remove checksum

            string[] td = sdata_.Split(new char[] { ',' }); // explode tdcim

            deviceid = "00";
            stream = "701";
            function = "06";

            sampleIds = new List<string>();

            // Tokens 3 to 9 are the seven sample id slots, so the frame needs at least ten tokens;
            // blank slots are skipped and the rest trimmed, giving zero to seven ids.
            for (int a = 3; a < 10; a++)
            {
                if (td[a].Trim() != string.Empty)
                {
                    sampleIds.Add(td[a].Trim());
                }

            }

        }


    }
}
