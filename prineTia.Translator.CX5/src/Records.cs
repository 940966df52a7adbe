/*
 * Declares the callback contract a CX5 translator host implements, supplying a resource Guid and
 * hearing of completed received and sent messages, plus enums naming line states and message
 * kinds.
 */
using System;




namespace prineTia.Translator.CX5
{
    public interface ICX5CallBack
    {
        Guid ProvideResourceUid();
		void OnCompleteMessageReceived(String list);
        void OnCompleteMessageSent();

    }

    public enum eCX5LineState
    {
        Idle,
        In,
        AckNak,
        Out,
        CupReturnStatus
    }


    //--------------------------------------
    public enum eCX5MessageType
    {
        None,
        CupReturnStatus,
        Query,
        CupHeader,
        Results,
        CalculatedResult,
        ExpandedResult,
        EndOfCup
    }

}
