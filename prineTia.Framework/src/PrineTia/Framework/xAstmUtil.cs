/*
 * Helpers around the ASTM link and records: hex digits and E1381 checksums, finding the routed
 * orders an instrument asks for in a translator's queue, and mapping test and result codes through
 * the map table of the configuration (map types "T" and "R").
 */
using System.Collections.Generic;

namespace prineTia.Framework;

public static class xAstmUtil
{
    #region Hex and checksums
    /// <summary>
    /// The value of an ASCII hex digit ('0'-'9', 'A'-'F', 'a'-'f'), -1 for any other byte.
    /// </summary>
    public static int HexCharToInt(byte ch_)
    {
        if (ch_ >= '0' && ch_ <= '9') return ch_ - '0';
        if (ch_ >= 'A' && ch_ <= 'F') return ch_ - 'A' + 10;
        if (ch_ >= 'a' && ch_ <= 'f') return ch_ - 'a' + 10;
        return -1;
    }

    /// <summary>
    /// The upper-case hex digit of the low 4 bits of value_.
    /// </summary>
    public static string IntToHexChar(int value_)
    {
        return "0123456789ABCDEF"[value_ & 0xF].ToString();
    }

    public static string ByteToHexString(byte value_)
    {
        return IntToHexChar(value_ >> 4) + IntToHexChar(value_);
    }

    public static byte ASTM_CONTROL_TO_BYTE(eAstmControlChar cch_)
    {
        return (byte)cch_;
    }

    /// <summary>
    /// The sum of count_ bytes from start_, modulo 256.
    /// </summary>
    public static byte ChecksumMod256(byte[] data_, int start_, int count_)
    {
        int sum = 0;
        for (int i = start_; i < start_ + count_; i++)
            sum += data_[i];
        return (byte)(sum & 0xFF);
    }

    /// <summary>
    /// The E1381 checksum of a frame whose text is count_ bytes from start_: the frame number digit,
    /// the text and the terminator (ETB or ETX), modulo 256.
    /// </summary>
    public static byte ChecksumMod256(byte[] data_, int start_, int count_, int frameNr_, eAstmControlChar term_)
    {
        return (byte)((ChecksumMod256(data_, start_, count_) + '0' + frameNr_ + (byte)term_) & 0xFF);
    }
    #endregion

    #region Routed orders
    /// <summary>
    /// The first entry of the queue holding an order for the specimen, or null.
    /// </summary>
    public static xAstmQueueEntry makeQueue(string specimenId_, DiskBackedSyncList<xAstmQueueEntry> list_)
    {
        List<xAstmQueueEntry> entries = list_.Find(entry => entry.Storage != null &&
            entry.Storage.Header.Patients.Exists(patient => patient.Orders.Exists(order => order.ContainsSpecimen(specimenId_))));
        return entries.Count > 0 ? entries[0] : null;
    }

    /// <summary>
    /// Every entry of the queue, oldest first.
    /// </summary>
    public static List<xAstmQueueEntry> makeQueueList(DiskBackedSyncList<xAstmQueueEntry> list_)
    {
        return list_.Find(entry => true);
    }
    #endregion

    #region Code mapping
    /// <summary>
    /// The map of the test's code (c04_TestCode); without one, a map that keeps the code and name.
    /// </summary>
    public static xMap mapTest(string module_, xAstmTestInfo test_)
    {
        return findMap(module_, "T", test_.c04_TestCode) ?? keepCode(module_, "T", test_);
    }

    /// <summary>
    /// Adds the test, mapped, to the order.
    /// </summary>
    public static void mapTest(xAstmStorage storage_, xAstmOrder order_, string module_, xAstmTestInfo test_)
    {
        xMap map = mapTest(module_, test_);
        order_.f05_TestIds.Add(new xAstmTestInfo(storage_) { c04_TestCode = map.dst_code, c02_TestName = map.dst_description });
    }

    /// <summary>
    /// The map of the result's code (c04_TestCode); without one, a map that keeps the code and name.
    /// </summary>
    public static xMap mapResult(string module_, xAstmTestInfo test_)
    {
        return findMap(module_, "R", test_.c04_TestCode) ?? keepCode(module_, "R", test_);
    }

    /// <summary>
    /// When the result code has a map, gives the result the mapped test id (and the map's units, if
    /// any) and returns true.
    /// </summary>
    public static bool mapResult(xAstmStorage storage_, xAstmResult result_, string module_, xAstmTestInfo test_)
    {
        xMap map = findMap(module_, "R", test_.c04_TestCode);
        if (map == null) return false;

        result_.f03_TestIds.Add(new xAstmTestInfo(storage_) { c04_TestCode = map.dst_code, c02_TestName = map.dst_description });
        if (!string.IsNullOrEmpty(map.dst_units)) result_.f05_Units = map.dst_units;
        return true;
    }

    /// <summary>
    /// Replaces the code and name of the result's test (and its units, when the map has some) by
    /// their map, if there is one.
    /// </summary>
    public static void mapReplaceResult(string module_, xAstmResult result_)
    {
        if (result_.f03_TestIds.Count == 0) return;
        xAstmTestInfo test = result_.f03_TestIds[0];
        xMap map = findMap(module_, "R", test.c04_TestCode);
        if (map == null) return;

        test.c04_TestCode = map.dst_code;
        test.c02_TestName = map.dst_description;
        if (!string.IsNullOrEmpty(map.dst_units)) result_.f05_Units = map.dst_units;
    }

    private static xMap findMap(string module_, string mapType_, string code_)
    {
        List<xMap> maps = ConfigDb.Instance.readMap(module_, mapType_, code_);
        return maps.Find(map => map.enabled);
    }

    private static xMap keepCode(string module_, string mapType_, xAstmTestInfo test_)
    {
        return new xMap { module_name = module_, map_type = mapType_, src_code = test_.c04_TestCode, dst_code = test_.c04_TestCode, dst_description = test_.c02_TestName };
    }
    #endregion
}
