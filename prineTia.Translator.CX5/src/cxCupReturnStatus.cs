/*
 * Parses a bracketed cup return status frame into this instance and turns its numeric return code
 * into a readable message from a fixed table. Device, stream and function are set to constants,
 * not read from the frame, and the other fields come from tokens 3 to 7, padded to fixed widths.
 */
using System;
using System.Collections.Generic;
using prineTia.Framework;

namespace prineTia.Translator.CX5
{
    //----------------------------------------------------------
    public class cxCupReturnStatus
    {
        public string deviceid;
        public string stream;
        public string function;
        public string returnCode;
        public string accession;
        public string sector;
        public string cupNo;
        public string sampleId;
        public string checksum;
        /// <summary>
        /// Each entry's position is the return code it describes, so position 0 means OK.
        /// </summary>
        string[] areturnCode = new string[]
     { "OK",
        "Incorrect Message Format",
        "Cup already running or being programmed",
        "Invalid Chemistry requested",
        "Invalid ORDAC resuested",
        "Invalid Chemistry Combination",
        "Control Not Configured",
        "Calibrator Sector Only",
        "Mode Mismatch (Barcode/sector mode not the same for Instrument and Host",
        "CX Internal Logic Error",
        "Completed Sample",
        "Incompatible Fulid Types",
        "Incompatible Test Types",
        "Incompatible Patient Name"};

        public string returnCodeMsg;
        public void deSerialize(string sdata_)
        {
            sdata_ = sdata_.Remove(sdata_.IndexOf('['), 1);

            // As in the other parsers, i is read after '[' is removed, so it points at the
            // checksum once ']' is removed too.
            int i = sdata_.IndexOf(']');
            sdata_ = sdata_.Remove(sdata_.IndexOf(']'), 1);

            checksum = sdata_.Substring(i, 2);
            sdata_ = sdata_.Substring(0, i);

            string[] td = sdata_.Split(new char[] { ',' });

            deviceid = "00";
            stream = "701";
            function = "01";
            returnCode = td[3].PadRight(2, ' ');
            int rc = 0;
            returnCodeMsg = "Unknown CX Return Code";
            // TryParse accepts the trailing pad space, so "5 " gives 5 and the sixth entry; a
            // non-number, a negative or a code of 14 or more keeps the unknown text.
            if (Int32.TryParse(returnCode,out rc))
            {
                if (rc >= 0 && rc < areturnCode.Length)
                    returnCodeMsg = areturnCode[rc];
            }

            accession = td[4].PadRight(5, ' ');
            sector = td[5].PadRight(2, ' ');
            cupNo = td[6].PadRight(2, ' ');
            sampleId = td[7].PadRight(11, ' ');
        }


    }
}
