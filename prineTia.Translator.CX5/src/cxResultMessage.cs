/*
 * Holds one cup header, its end-of-cup record and a list of result records as a single result
 * message.
 */
using System.Collections.Generic;

namespace prineTia.Translator.CX5
{
    //----------------------------------------------------------
    public class cxResultMessage
    {
        public cxCupHeader cupHeader;
        public cxEndOfCup endOfCup;
        public List<cxResults> results;
    }
}
