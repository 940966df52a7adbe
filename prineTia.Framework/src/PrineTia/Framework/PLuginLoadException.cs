/*
 * Internal exception type carrying a message and a wrapped inner exception.
 */
using System;


namespace prineTia.Framework
{
    internal class PLuginLoadException : Exception
    {
        public PLuginLoadException(string message_, Exception ex_)
            : base(message_, ex_)
        {
        }
    }
}
