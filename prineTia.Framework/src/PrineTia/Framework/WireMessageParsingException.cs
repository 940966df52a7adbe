/*
 * Internal exception type with constructors for a message alone or a message with an inner
 * exception.
 */
using System;


namespace prineTia.Framework
{
    internal class WireMessageParsingException : Exception
    {
        public WireMessageParsingException(string message_)
            : base(message_)
        {

        }

        public WireMessageParsingException(string message_, Exception ex_)
            : base(message_, ex_)
        {

        } 
    }
}
