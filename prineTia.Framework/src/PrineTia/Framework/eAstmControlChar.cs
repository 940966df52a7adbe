/*
 * Holds the ASCII control characters 0x00 to 0x1F, typed as Byte.
 */
using System;

namespace prineTia.Framework
{
    /// <summary>
    /// The Byte base lets a value be cast straight to the byte written to the device:
    /// (byte)eAstmControlChar.ENQ is 5.
    /// </summary>
    public enum eAstmControlChar : Byte
    {
        /// <summary>
        /// The numbering is contiguous, so each value equals its position: NUL is 0 and US is 31
        /// (0x1F).
        /// </summary>
        NUL = 0x00,
        SOH = 0x01,
        STX = 0x02,
        ETX = 0x03,
        EOT = 0x04,
        ENQ = 0x05,
        ACK = 0x06,
        BEL = 0x07,
        BS  = 0x08,
        HT  = 0x09,
        LF  = 0x0A,
        VT  = 0x0B,
        FF  = 0x0C,
        CR  = 0x0D,
        SO  = 0x0E,
        SI  = 0x0F,
        DLE = 0x10,
        DC1 = 0x11,
        DC2 = 0x12,
        DC3 = 0x13,
        DC4 = 0x14,
        NAK = 0x15,
        SYN = 0x16,
        ETB = 0x17,
        CAN = 0x18,
        EM  = 0x19,
        SUB = 0x1A,
        ESC = 0x1B,
        FS  = 0x1C,
        GS  = 0x1D,
        RS  = 0x1E,
        US  = 0x1F,
        // 024 CD1800
        Stx = STX,
        Etx = ETX,
        Ack = ACK,
        Nak = NAK,

        // 075 Envoy500
        CHR_STX = STX,
        CHR_ACK = ACK,
        CHR_NACK = NAK,
        CHR_EOT = EOT,
    }
}
