/*
 * What every message on the plug-in bus is: xMessageBase implements it.
 */
using System;

namespace prineTia.Framework
{
    public interface xmIMessage : ICloneable
    {
    }
}
