/*
 * Adds a string test that is true when any of the given substrings occurs; with no substrings it
 * is false.
 */
using System;
using System.Linq;

namespace BackUpMySqlDb
{
    public static class Extensions
    {
        public static bool Contains(this string str, params string[] substr)
        {
            return substr.Any(sub => str.Contains(sub)); 
        }
    }
}
