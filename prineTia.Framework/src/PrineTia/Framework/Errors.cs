/*
 * Builds error message texts around a type's name. WireMessage_ParsingException ends with ": " so
 * callers can append details.
 */
using System;


namespace prineTia.Framework
{
    public static class Errors
    {
        public static string WireMessage_PrematureEndOfStream(Type type_)
        {
            return @"Wire message " + type_.Name + " corrupted. Reached end of stream";
        }

        public static string WireMessage_ParsingException(Type type_)
        {
            return @"Error while parsing " + type_.Name + @": ";
        }

        /// <summary>
        /// The expected type is written before the seen one.
        /// </summary>
        public static string WireMessage_UnexpectedDataType(kvDataType seen_, kvDataType expected_)
        {
            return @"Expected data type " + expected_.ToString() + ", seen " + seen_.ToString();
        }


    }
}
