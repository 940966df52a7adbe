/*
 * An attribute that carries a Skip flag, set by its constructor.
 */
using System;

namespace prineTia.Framework
{
    public class SkipAttribute : Attribute
    {
        public SkipAttribute(bool skip) => Skip = skip;
        public bool Skip { get; set; }
    }
}
