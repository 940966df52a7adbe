/*
 * Byte-backed error codes spanning device line state, fax dialing outcomes, bad input, web license
 * and file errors.
 */
using System;

namespace prineTia.Framework
{
    /// <summary>
    /// OnLine is 2 and sits among the error values, so a nonzero code does not by itself mean a
    /// failure.
    /// </summary>
    public enum kvErrorCode : byte
    {
        None,
        OffLine,
        OnLine,
        NoPaper,
        NoAnswer,

        Busy,
        NoDialTone,
        BadData,
        BadMessage,
        BadDevice,

        Exception,
        FaxSpecific,
        WebLicenseExpired,
        WebNoSuchClient,
        FileNotFound
    }
}
