/*
 * Holds byte-sized tags for the type of a stored value, with explicit numbers that must stay
 * stable.
 */
namespace prineTia.Framework
{
    public enum kvDataType : byte
    {
        None       = 0,
        String     = 1,
        Bool       = 2,
        Int8       = 3,
        Int16      = 4,
        Int32      = 5,
        Float      = 6,
        Double     = 7,
        List       = 8,
        UID       = 9,
        Blob       = 10,
        Flags      = 11,
        Key        = 12,
        DeviceType = 13,
        /// <summary>
        /// Tags 13 to 17 mark values that hold another enum from this set, such as kvDeviceType or
        /// kvStatusCode.
        /// </summary>
        StatusCode = 14,
        ErrorCode  = 15,
        CommandCode = 16,
        RequestCode = 17,
        BlobLzo    = 18,
        Priority     = 19,
        UtcDateTime = 20,
        Int64 = 21,
        /// <summary>
        /// QueryType tags a kvQueryType value even though that enum is int-based, not byte-based.
        /// </summary>
        QueryType = 22,
        PersistentModel = 23,
    }
}
