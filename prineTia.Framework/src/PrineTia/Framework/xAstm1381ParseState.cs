/*
 * Collects raw bytes and cuts out one ASTM 1381 frame at a time, laid out as STX, frame digit,
 * text, ETB or ETX, two hex checksum characters, CR and LF. AppendData and GetFrame both lock
 * Buffer.SyncRoot, so appending and extraction do not interleave; GetFrame reports PartialFrame
 * until a whole frame is present and then removes that frame from the buffer.
 */
namespace prineTia.Framework;

public class xAstm1381ParseState
{
    public PacketBuffer Buffer = new PacketBuffer();

    public eAstm1381ParseResult GetFrame(out xAstm1381Frame frame_)
    {
        lock (Buffer.SyncRoot)
        {
            frame_ = null;
            // Seven bytes is the smallest frame: STX, digit, terminator, two checksum characters,
            // CR and LF, with empty text.
            if (Buffer.Length < 7) return eAstm1381ParseResult.PartialFrame;

            int stx = Buffer.GetPatternPosition((byte)eAstmControlChar.STX);
            if (stx < 0) return eAstm1381ParseResult.PartialFrame;
            if (stx + 1 >= Buffer.Length) return eAstm1381ParseResult.PartialFrame;

            int frameNr = Buffer.RawUnsafeBuffer[stx + 1] - '0';
            if (frameNr < 0 || frameNr > 7) return eAstm1381ParseResult.MissingFrameNr;

            // Whichever terminator comes first after the frame digit ends the frame; with ETX at
            // 20 and ETB at 30, ETX is used and etb is set to -1.
            int etb = Buffer.GetPatternPosition(stx + 1, (byte)eAstmControlChar.ETB);
            int etx = Buffer.GetPatternPosition(stx + 1, (byte)eAstmControlChar.ETX);
            if (etb < 0 || (etx >= 0 && etx < etb))
            {
                etb = -1;
                if (etx < 0) return eAstm1381ParseResult.PartialFrame;
            }
            else etx = -1;

            // With the terminator at t, the checksum characters sit at t+1 and t+2, CR at t+3 and
            // LF at t+4.
            int chksumStart = (etb > 0 ? etb : etx) + 2;  // Step past terminator.
            if (chksumStart >= Buffer.Length) return eAstm1381ParseResult.PartialFrame;

            byte recdChksum = (byte)(xAstmUtil.HexCharToInt(Buffer[chksumStart - 1]) * 16 + xAstmUtil.HexCharToInt(Buffer[chksumStart]));

            int crlf = chksumStart + 2;
            if (crlf >= Buffer.Length) return eAstm1381ParseResult.PartialFrame;

            // A candidate frame without CR LF in place is removed from the buffer up to the
            // expected LF.
            if (Buffer[crlf - 1] != 0x0D || Buffer[crlf] != 0x0A)
            {
                Buffer.RemoveRange(stx, crlf - stx + 1);
                return eAstm1381ParseResult.PartialFrame;
            }
            // The checksum covers the frame digit through the terminator: from stx+1, t - stx
            // bytes.
            byte calcdChksum = xAstmUtil.ChecksumMod256(Buffer.RawUnsafeBuffer, stx + 1, chksumStart - 2 - stx);

            eAstm1381ParseResult parseResult = recdChksum == calcdChksum ? eAstm1381ParseResult.None : eAstm1381ParseResult.BadChecksum;

            // The frame text is the bytes between the digit and the terminator; the received
            // checksum is kept even when it did not match.
            frame_ = new xAstm1381Frame(Buffer.GetRangeCopy(stx + 2, (etb > 0 ? etb : etx) - (stx + 2)), frameNr, etx > 0 ? eAstmControlChar.ETX : eAstmControlChar.ETB, recdChksum);
            Buffer.RemoveRange(stx, crlf - stx + 1);

            parseResult = (parseResult | eAstm1381ParseResult.CompleteFrame);

            return parseResult;
        }
    }

    public void AppendData(PacketBuffer pb_)
    {
        lock (Buffer.SyncRoot)
        {
            Buffer.Write(pb_.RawUnsafeBuffer, pb_.Length);
        }
    }
}
