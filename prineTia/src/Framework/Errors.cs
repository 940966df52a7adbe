/*
 * Declares exception types for plugin loading and for parsing wire messages, ASTM and HL7 data.
 * Each one passes its message and optional inner exception straight to Exception. Static helpers
 * build the error texts from a type's Name.
 */
using System;

namespace prineTia.Framework
{
    class PLuginLoadException : Exception
    {
        public PLuginLoadException(string message_, Exception ex_) : base(message_, ex_) { }
    }

    class WireMessageParsingException : Exception
    {
        public WireMessageParsingException(string message_) : base(message_) { }
        public WireMessageParsingException(string message_, Exception ex_) : base(message_, ex_) { }
    }

    class xAstmParsingException : Exception
    {
        public xAstmParsingException(string message_) : base(message_) { }
        public xAstmParsingException(string message_, Exception ex_) : base(message_, ex_) { }
    }

    class xHL7ParsingException : Exception
    {
        public xHL7ParsingException(string message_) : base(message_) { }
        public xHL7ParsingException(string message_, Exception ex_) : base(message_, ex_) { }
    }

    public static class Errors
    {
        public static string WireMessage_PrematureEndOfStream(Type type_) => "Wire message " + type_.Name + " corrupted. Reached end of stream";
        /// <summary>
        /// Returns only a prefix ending in a colon and a space, so any detail is appended after it;
        /// for a type named Foo it gives "Error while parsing Foo: ".
        /// </summary>
        public static string WireMessage_ParsingException(Type type_) => "Error while parsing " + type_.Name + ": ";
        public static string WireMessage_UnexpectedDataType(kvDataType seen_, kvDataType expected_) =>
            "Expected data type " + expected_.ToString() + ", seen " + seen_.ToString();
    }
}
