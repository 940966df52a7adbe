/*
 * Internal exception type that takes either a message or a message plus an inner exception.
 */
using System;


namespace prineTia.Framework
{
    internal class xAstmParsingException : Exception
    {
        public xAstmParsingException(string message_)
            : base(message_)
        {

        }

        public xAstmParsingException(string message_, Exception ex_)
            : base(message_, ex_)
        {

        }
    }
}
