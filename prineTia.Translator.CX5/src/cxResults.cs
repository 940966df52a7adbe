/*
 * Parses a bracketed result frame into a new cxResults whose leading fields live in a string
 * dictionary rather than separate members.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace prineTia.Translator.CX5
{
    /// <summary>
    /// This is a dynamic serializer class.  do not have to change 
    /// it when changing field lenghts
    /// </summary>
    //----------------------------------------------------------
    public class cxResults
    {

        /// <summary>
        /// Key order here is the wire order: deSerialize walks the keys by position, so inserting
        /// or reordering entries moves which token each key receives.
        /// </summary>
        public Dictionary<string ,string> dict = new Dictionary<string, string>
        { 
            {"deviceid",string.Empty},
            {"stream",string.Empty},
            {"function",string.Empty},
            {"completedD",string.Empty},
            {"completedT",string.Empty},
            {"accession",string.Empty},
            {"resultsRecNo",string.Empty},
            {"sector",string.Empty},
            {"cupNo",string.Empty},
            {"sampleID",string.Empty},
            {"code",string.Empty},
            {"reagentSN",string.Empty},
            {"reagentLotNo",string.Empty},
            {"cuvetteNo",string.Empty},
            {"replicateNo",string.Empty},
            {"result",string.Empty},
            {"calrate",string.Empty},
            {"pnCode",string.Empty},
            {"suppress",string.Empty},
            {"units",string.Empty},
            {"nrFlag",string.Empty},
            {"instFlag",string.Empty},
            {"crFlag",string.Empty},
            {"ORDAC",string.Empty},
            {"ControlRangeFlag",string.Empty},
            {"calculatedResult",string.Empty},
            {"instCodes",string.Empty}
        
        };

        /// <summary>
        /// Getting an unknown key throws KeyNotFoundException, while setting one adds it, which
        /// also lengthens the token walk in deSerialize.
        /// </summary>
        public string this[string propname]
        {
            get
            {
                return dict[propname];
           
            }
            set
            {
                dict[propname] = value;
                
            }

        }

 

        public List<string> resultErrors;
        public string dilutionFactor;
        public string reportableRange;
        public string future;
        public string checkSum;
        public cxResults deSerialize(string sdata_)
        {
            sdata_ = sdata_.Remove(sdata_.IndexOf('['), 1);

            int i = sdata_.IndexOf(']');
            sdata_ = sdata_.Remove(sdata_.IndexOf(']'), 1);

            cxResults result = new cxResults();

            result.checkSum = sdata_.Substring(i, 2);
            sdata_ = sdata_.Substring(0, i);

            string[] td = sdata_.Split(new char[] { ',' });


            int client = 0;
            // The loop runs over this instance's dictionary but writes into the new one; with the
            // 27 keys here, tokens 0 to 26 are stored unpadded.
            for (int x = 0; x < dict.Count; x++)
            {
                KeyValuePair<string, string> kp = dict.ElementAt(x);
                result.dict[kp.Key] = td[x];
                client++;

            }

            result.resultErrors = new List<string>();
            // Sixteen result error codes follow in tokens 27 to 42, then dilution factor,
            // reportable range and spare field in 43 to 45, so a frame needs at least 46 tokens.
            for (int i1 = 0; i1 < 16; i1++)
                result.resultErrors.Add(td[client++].PadRight(2, ' '));

            // Unlike the dictionary values, these trailing fields are padded to fixed widths of 6,
            // 2 and 20.
            result.dilutionFactor = td[client++].PadRight(6, ' ');
            result.reportableRange = td[client++].PadRight(2, ' ');
            result.future = td[client].PadRight(20, ' ');

            return result;

        }
    }
}
