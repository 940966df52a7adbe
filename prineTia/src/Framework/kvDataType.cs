/*
 * Tags for the type of a value, from scalars and strings to blobs, dates and other kv enums.
 */
using System;
using System.Collections.Generic;

namespace prineTia.Framework
{
    /// <summary>
    /// Byte-backed and numbered by declaration order, so String is 1 and EventStatus is 25; adding
    /// members at the end keeps existing numbers, while inserting one shifts every later value.
    /// </summary>
    public enum kvDataType : byte
    {
        None,
        String,
        Bool,
        Int8,
        Int16,
        Int32,
        Float,

        Double,
        List,
        UID,
        Blob,
        Flags,

        Key,
        DeviceType,
        StatusCode,
        ErrorCode,
        CommandCode,

        RequestCode,
        BlobLzo,
        Priority,
        UtcDateTime,
        Int64,

        QueryType,
        PersistentModel,
        EventType,
        EventStatus
    }
}
