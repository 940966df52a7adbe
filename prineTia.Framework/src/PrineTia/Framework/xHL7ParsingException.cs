/*
 * Internal exception type built from a message, optionally together with the inner exception that
 * caused it.
 */
using System;


namespace prineTia.Framework
{
    internal class xHL7ParsingException : Exception
    {
        public xHL7ParsingException(string message_)
            : base(message_)
        { 
        }

        public xHL7ParsingException(string message_, Exception ex_)
            : base(message_, ex_)
        { 
        }

    }
}
