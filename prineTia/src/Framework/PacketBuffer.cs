/*
 * A growable byte buffer with a read cursor and a write cursor, used to build and parse
 * little-endian binary packets and to search for byte patterns. Length counts the valid bytes of
 * m_bytes, which may be larger. Writes at the write cursor grow the array by doubling and extend
 * Length; reads at the read cursor throw EndOfStreamException past Length. Inserts and removes
 * shift the bytes and move both cursors with them. PatternRange carries search results,
 * PacketEncoding is the one text encoding all string methods use, and Extensions adds blob,
 * dictionary and XML helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace prineTia.Framework
{
    public class PacketBuffer
    {
        /// <summary>
        /// Byte count of a Guid, 16, read by ReadGuid and written by Write(Guid).
        /// </summary>
        public static int GuidSize = Marshal.SizeOf(typeof(System.Guid));

        /// <summary>
        /// Capacity of a default buffer and after DetachFromBuffer, and the first step when an
        /// empty array grows.
        /// </summary>
        private const int c_minCap = 4;

        /// <summary>
        /// Number of valid bytes; the indexer, the range copies and the searches stop here, not at
        /// the array's end.
        /// </summary>
        private int     m_size;
        /// <summary>
        /// Next byte to read, kept in 0..m_size by Seek and the property setter.
        /// </summary>
        private int     m_readPos;          
        /// <summary>
        /// Next byte to write; it may sit before m_size, and then writes overwrite instead of
        /// appending.
        /// </summary>
        private int     m_writePos;         
        private byte[]  m_bytes;

        public PacketBuffer()
               : this(c_minCap) { }

        /// <summary>
        /// Handed out by SyncRoot for callers to lock on; no method here takes it.
        /// </summary>
        private readonly object m_SyncRoot = new object();

        /// <summary>
        /// Copies only the other buffer's Length bytes, so capacity equals Length; the read cursor
        /// starts at 0 and the write cursor at the end, so writes append. The other buffer's
        /// cursors are not copied.
        /// </summary>
        public PacketBuffer(PacketBuffer other_)
        {
            m_bytes = other_.GetRangeCopy(0, other_.Length);
            m_size  = other_.Length;
            m_writePos = m_size;
        }

        /// <summary>
        /// Empty buffer with room for capacity_ bytes; 0 is allowed and grows to 4 on the first
        /// write.
        /// </summary>
        public PacketBuffer(int capacity_)
        {
            if (capacity_ < 0)
            {
                throw new ArgumentOutOfRangeException("PacketBuffer(1)");
            }

            m_bytes  = new byte[capacity_];
        }

        public PacketBuffer(byte[] data_, bool fCopy_) 
               : this(data_, 0, data_.Length, fCopy_) { }

        public PacketBuffer(byte[] data_, int start_, bool fCopy_) 
               : this(data_, start_, data_.Length - start_, fCopy_) { }

        /// <summary>
        /// With fCopy_ the slice goes into a new array of exactly length_ bytes. Without it data_
        /// itself is used: Length becomes start_ + length_ and only the read cursor skips the
        /// prefix, so the bytes before start_ stay visible to the indexer and range methods. For a
        /// 10-byte array, start 2, length 5: Length 7, read at 2, write at 7.
        /// </summary>
        public PacketBuffer(byte[] data_, int start_, int length_, bool fCopy_)
        {
            if (start_ < 0)
            {
                throw new ArgumentOutOfRangeException("Start is < 0");
            }

            if(start_ + length_ > data_.Length)
            {
                throw new ArgumentOutOfRangeException("Start is >= length");
            }

            if (fCopy_)
            {
                m_size     = length_;
                m_bytes    = new byte[length_];

                m_readPos  = 0;
                m_writePos = m_size;

                Buffer.BlockCopy(data_, start_, m_bytes, 0, length_);
          
            }
            else
            {
                m_bytes    = data_;
                m_size     = start_ + length_;
                m_readPos  = start_;
                m_writePos = m_size;
            }

        }

        public object SyncRoot
        {
            get { return m_SyncRoot; }
        }

        public int Length
        {
            get { return m_size; }
        }

        public int Capacity
        {
            get { return m_bytes.Length; }
        }

        /// <summary>
        /// The index must be below Length even if the array is larger.
        /// </summary>
        public byte this[int index_]
        {
            get { if (index_ < 0 || index_ >= m_size)
                  {
                      throw new ArgumentOutOfRangeException("this.get");
                  } return m_bytes[index_]; }
                  
            set { if (index_ < 0 || index_ >= m_size)
                  {
                      throw new ArgumentOutOfRangeException("this.set");
                  } m_bytes[index_] = value; }
        }

        /// <summary>
        /// The live backing array, often longer than Length, so callers pair it with Length. A
        /// write that grows the buffer replaces it, so a reference held across writes no longer
        /// sees new data.
        /// </summary>
        public byte[] RawUnsafeBuffer { get { return m_bytes; } }

        /// <summary>
        /// Zeroes only the used bytes and resets both cursors; capacity stays. An empty buffer is
        /// left untouched.
        /// </summary>
        public void Clear()
        {
            if (m_size > 0)
            {
                Array.Clear(m_bytes, 0, m_size);
                m_size = 0;
                m_readPos = 0;
                m_writePos = 0;
            }
        }

        public string GetRangeCopyAsString(int index_, int count_)
        {
            if (index_ < 0 || count_ < 0)
            {
                throw new ArgumentOutOfRangeException("GetRangeCopyAsString");
            }

            // Checks that index_ + count_ stays within Length.
            if (m_size - index_ < count_)
            {
                throw new ArgumentException("Invalid offset_");
            }

            return PacketEncoding.GetString(m_bytes, index_, count_);
        }

        public byte[] GetRangeCopy(int index_, int count_)
        {
            if (index_ < 0 || count_ < 0)
            {
                throw new ArgumentOutOfRangeException("GetRangeCopy");
            }

            if (m_size - index_ < count_)
            {
                throw new ArgumentException("Invalid offset_");
            }

            byte[] bytes = new byte[count_];

            Array.Copy(m_bytes, index_, bytes, 0, count_);
            
            return bytes;
        }

        /// <summary>
        /// Clamps count_ to the bytes left after index_: Length 10, index 7, count 5 gives 3 bytes.
        /// </summary>
        public byte[] GetRangeCopyUpto(int index_, int count_)
        {
            if (index_ < 0 || count_ < 0)
            {
                throw new ArgumentOutOfRangeException("GetRangeCopyUpto");
            }

            count_ = Math.Min(m_size - index_, count_);

            byte[] bytes = new byte[count_];

            Array.Copy(m_bytes, index_, bytes, 0, count_);

            return bytes;
        }

        public void Attach(byte[] buffer_)
        {
            Attach(buffer_, buffer_.Length);
        }

        /// <summary>
        /// Adopts buffer_ without copying: Length is length_, reading starts at 0 and writing at
        /// length_, so later writes land in the caller's array until it has to grow.
        /// </summary>
        public void Attach(byte[] buffer_, int length_)
        {
            m_bytes    = buffer_;
            m_size     = length_;
            m_readPos  = 0;
            m_writePos = length_;
        }

        /// <summary>
        /// Drops the reference to the attached array and starts over with an empty 4-byte one, so
        /// the caller's array is no longer written.
        /// </summary>
        public void DetachFromBuffer()
        {
            m_bytes = null;
            m_bytes = new byte[c_minCap];
            m_size  = m_readPos = m_writePos = 0;
        }

        /// <summary>
        /// Opens a gap at index_ by shifting the tail right, then copies the first length_ bytes of
        /// bytes_ into it. Cursors at or after index_ move right by length_ so they still point at
        /// the same data; one exactly at index_ ends up past the inserted bytes. Length 6 with read
        /// at 4, inserting 2 at 2: Length 8, read at 6.
        /// </summary>
        public PacketBuffer InsertRange(int index_, byte [] bytes_, int length_)
        {
            if (index_ < 0 || index_ > m_size)
            {
                throw new ArgumentOutOfRangeException("InsertRange");
            }

            // -- check what we actually can copy
            int ccToCopy = length_;

            if (ccToCopy <= 0)
            {
                return this;
            }

            // Grows first, since the shift and copy below write up to m_size + length_.
            EnsureCapacity(m_size + ccToCopy);

            if (index_ < m_size)
            {
                Array.Copy(m_bytes, index_, m_bytes, index_ + ccToCopy, m_size - index_);
            }

            Array.Copy(bytes_, 0, m_bytes, index_, length_);

            m_size += ccToCopy;

            // The seek clamps to m_size, which already includes the inserted bytes, so the move is
            // never cut short.
            if (m_readPos >= index_)
            {
                SeekRead(length_, SeekOrigin.Current);
            }

            if (m_writePos >= index_)
            {
                SeekWrite(length_, SeekOrigin.Current);
            }

            return this;
        }

        /// <summary>
        /// A range with Length 0, such as PatternRange.Empty, is rejected instead of removing
        /// nothing.
        /// </summary>
        public PacketBuffer RemoveRange(PatternRange pr_)
        {
            if (pr_.Length <= 0)
            {
                throw new ArgumentException("Invalid range");
            }

            return RemoveRange(pr_.start, pr_.Length);
        }


        /// <summary>
        /// Closes the gap by shifting the tail left and zeroes the freed bytes at the end. A cursor
        /// inside the removed range lands at index_, one after it moves left by length_. Length 10,
        /// removing 3 at 2: read at 4 becomes 2, read at 8 becomes 5.
        /// </summary>
        public PacketBuffer RemoveRange(int index_, int length_)
        {
            if (index_ < 0 || length_ < 0)
            {
                throw new ArgumentOutOfRangeException("RemoveRange: " +
                                                      string.Format("{0}({1}), {2}({3})", "index_", 
                                                                                          index_, 
                                                                                          "length_",
                                                                                          length_));
            }

            if (m_size - index_ < length_)
            {
                throw new ArgumentException("Invalid offset_: " +
                                            string.Format("{0}({1})-{2}({3}) < {4}({5})", "m_size", 
                                                                                          m_size, 
                                                                                          "index_", 
                                                                                          index_, 
                                                                                          "length_", 
                                                                                          length_));
            }
           
            if (length_ <= 0)
            {
                return this;
            }
            
            // Length is lowered first so that m_size - index_ is the number of tail bytes to move.
            m_size -= length_;
            if (index_ < m_size)
            {
                Array.Copy(m_bytes, index_ + length_, m_bytes, index_, m_size - index_);
            }

            // Zeroes the freed bytes that now lie past Length.
            Array.Clear(m_bytes, m_size, length_);

            // Cursors at or before index_ are not moved.
            if (m_readPos  > index_)
            {
                if (m_readPos < index_ + length_)
                {
                    m_readPos = index_;
                }
                else
                {
                   Seek(ref m_readPos, -length_, SeekOrigin.Current);
                }
            }

            if (m_writePos > index_)
            {
                if (m_writePos < index_ + length_)
                {
                    m_writePos = index_;
                }
                else
                {
                    Seek(ref m_writePos, -length_, SeekOrigin.Current);
                }
            }

            return this;
        }

        /// <summary>
        /// Grows to double the current size, or 4 from an empty array, or to min if doubling is not
        /// enough: 4 with min 5 gives 8, 4 with min 20 gives 20. Only the first Length bytes are
        /// copied over.
        /// </summary>
        public void EnsureCapacity(int min)
        {
            if (m_bytes.Length >= min)
            {
                return;
            }

            int newCapacity = m_bytes.Length == 0 ? c_minCap : m_bytes.Length * 2;

            if (newCapacity < min)
            {
                newCapacity = min;
            }

            if (newCapacity == m_bytes.Length)
            {
                return;
            }

            if (newCapacity < m_size)
            {
                throw new ArgumentOutOfRangeException("EnsureCapacity");
            }

            if (newCapacity > 0)
            {
                byte[] destinationArray = new byte[newCapacity];

                if (m_size > 0)
                {
                    Array.Copy(m_bytes, 0, destinationArray, 0, m_size);
                }

                m_bytes = destinationArray;
                return;
            }

            m_bytes = new byte[0];
        }

        /// <summary>
        /// Finds the start pattern from 0 and the end pattern after it, returning start inclusive
        /// and end exclusive, or Empty if either is missing. The end search skips patStart_.Length
        /// bytes, which is the encoded start only when each char encodes to one byte. In
        /// xx&lt;a&gt;yy&lt;/a&gt;, the patterns &lt;a&gt; and &lt;/a&gt; give start 2, end found
        /// at 7, range 2 to 11.
        /// </summary>
        public PatternRange GetPatternRange(string patStart_, string patEnd_, Encoding encoding_)
        {
            int start = GetPatternPosition(0,           patStart_, encoding_);
            int end   = GetPatternPosition(start + patStart_.Length, patEnd_,   encoding_);

            if ((start < 0) || (end < 0))
            {
                return PatternRange.Empty;
            }

            return new PatternRange(start, end + patEnd_.Length);
        }

        /// <summary>
        /// The byte form: the end byte is searched from one past the start byte, so a range always
        /// holds both marks.
        /// </summary>
        public PatternRange GetPatternRange(byte patStart_, byte patEnd_)
        {
            int start = GetPatternPosition(0, patStart_);
            int end   = GetPatternPosition(start + 1, patEnd_);

            if ((start < 0) || (end < 0))
            {
                return PatternRange.Empty;
            }

            return new PatternRange(start, end + 1);
        }

        public int GetPatternPosition(int start_, string pattern_, Encoding encoding_)
        {
            return GetPatternPosition(start_, encoding_.GetBytes(pattern_));
        }

        public int GetPatternPosition(string pattern_, Encoding encoding_)
        {
            return GetPatternPosition(0, encoding_.GetBytes(pattern_));
        }

        public int GetPatternPosition(byte bt_)
        {
            return GetPatternPosition(0, new byte[] { bt_ });
        }

        public int GetPatternPosition(int start_, byte bt_)
        {
            return GetPatternPosition(start_, new byte[] { bt_ });
        }

        public int GetPatternPosition(char ch_)
        {
            return GetPatternPosition(0, new byte[] { (byte)ch_ });
        }

        /// <summary>
        /// Scans from start_ for the first position where the whole pattern lies within Length,
        /// returning -1 for an empty pattern, a pattern longer than Length, or a start_ leaving too
        /// little room. In abcabd, abd fails at 0 after two matching bytes and is found at 3.
        /// </summary>
        public int GetPatternPosition(int start_, byte[] pattern_)
        {
            // start_ must leave room for the whole pattern inside Length.
            if (start_ < 0 || start_ > m_size - pattern_.Length)
            {
                return -1;
            }

            if (pattern_.Length == 0 || m_size < pattern_.Length)
            {
                return -1;
            }

            for (int ii = start_; ii < (m_size - pattern_.Length) + 1; ++ii)
            {
                if (m_bytes[ii] == pattern_[0])
                {
                    int iiCopy = ii;
                    int found  = 0;
                    int jj     = 0;

                    while ((jj < pattern_.Length) && (m_bytes[ii] == pattern_[jj]))
                    {
                        ++ii;
                        ++jj;
                        ++found;
                    }

                    if (found == pattern_.Length)
                    {
                        return iiCopy;
                    }

                    // Returns to the candidate position so the outer loop goes on with the next
                    // byte, not the byte where the partial match broke off.
                    ii = iiCopy;
                }
            }

            return -1;
        }

        /// Stream replacement

        public bool AtEndOfStream
        {
            // True once every valid byte has been read.
            get { return (m_readPos >= m_size); }
        }

        public int ReadPosition
        {
            get { return m_readPos;   }
            // Clamped to 0..Length: 99 on a 10-byte buffer gives 10.
            set { m_readPos = Math.Min(Math.Max(0, value), m_size); }
        }

        public int WritePosition
        {
            get { return m_writePos;  }
            set { m_writePos = Math.Min(Math.Max(0, value), m_size); }
        }

        public int SeekRead(int offset_, SeekOrigin origin_)
        {
            return Seek(ref m_readPos, offset_, origin_);
        }

        public int SeekWrite(int offset_, SeekOrigin origin_)
        {
            return Seek(ref m_writePos, offset_, origin_);
        }

        /// <summary>
        /// Every origin clamps the result to 0..Length; End with -3 on Length 10 gives 7, and any
        /// positive End offset stays at 10. Returns the new position.
        /// </summary>
        private int Seek(ref int pointer_, int offset_, SeekOrigin origin_)
        {
            switch (origin_)
            {
                case SeekOrigin.Begin:
                    pointer_ = Math.Min(Math.Max(offset_, 0), m_size);
                    break;

                case SeekOrigin.Current:
                    pointer_ = Math.Min(Math.Max(pointer_ + offset_, 0), m_size);
                    break;

                case SeekOrigin.End:
                    pointer_ = Math.Max(0, Math.Min(m_size + offset_, m_size));
                    break;
            }

            return pointer_;
        }

        /// <summary>
        /// Throws when fewer than bytes valid bytes remain after the read cursor; the cursor is not
        /// moved.
        /// </summary>
        private void StreamCheck(int bytes)
        {
            if (bytes > m_size - m_readPos)
            {
                throw new EndOfStreamException();
            }
        }

        /// <summary>
        /// One byte widened to a char, so it only matches Write(char) for chars up to 255.
        /// </summary>
        public char ReadChar()
        {
            return (char)ReadByte();
        }

        /// <summary>
        /// The unsigned reads reinterpret the bits of the signed ones: bytes FF FF read as -1 and
        /// then 65535.
        /// </summary>
        public ushort ReadUInt16()
        {
            return (ushort)ReadInt16();
        }

        public uint ReadUInt32()
        {
            return (uint)ReadInt32();
        }

        public ulong ReadUInt64()
        {
            return (ulong)ReadInt64();
        }

        /// <summary>
        /// 16 bytes in Guid.ToByteArray order, the layout Write(Guid) writes.
        /// </summary>
        public Guid ReadGuid()
        {
            return new Guid(ReadBytes(GuidSize));
        }

        /// <summary>
        /// Reads a 4-byte count and then that many bytes, decoded with PacketEncoding; a count of 0
        /// or less gives an empty string after only the 4 count bytes. Pairs with
        /// WriteStringWithLen.
        /// </summary>
        public string ReadStringWithLen()
        {
            int len = ReadInt32();
            if (len > 0)
                return PacketEncoding.GetString(ReadBytes(len));

            return string.Empty;
        }

        /// <summary>
        /// Decodes a known number of bytes with no prefix, the counterpart of WriteString.
        /// </summary>
        public string ReadStringWithLen(int count_)
        {
            if (count_ > 0)
            {
                return PacketEncoding.GetString(ReadBytes(count_));
            }

            return string.Empty;
        }

        public byte ReadByte()
        {
            StreamCheck(1);

            return m_bytes[m_readPos++];
        }

        /// <summary>
        /// Avoids byte[] allocation just to throw it away
        /// </summary>
        public void SkipByte()
        {
            StreamCheck(1);

            m_readPos++;
        }

        /// <summary>
        /// Returns a copy of the read range and advances the read pointer
        /// </summary>
        /// <param name="count_"></param>
        /// <returns></returns>
        public byte[] ReadBytes(int count_)
        {
            // Checked before allocating, so a read past the end throws without moving the cursor.
            StreamCheck(count_);

            byte[] bytes = new byte[count_];

            Array.Copy(m_bytes, m_readPos, bytes, 0, count_);

            m_readPos += count_;
            
            return bytes;
        }

        public void SkipBytes(int count_)
        {
            StreamCheck(count_);

            m_readPos += count_;
        }

        /// <summary>
        /// Takes whatever remains up to count_, possibly nothing, instead of throwing at the end.
        /// </summary>
        public byte[] ReadBytesUpto(int count_)
        {
            count_ = Math.Min(m_size - m_readPos, count_);

            byte[] bytes = new byte[count_];

            if (count_ > 0)
            {
                Array.Copy(m_bytes, m_readPos, bytes, 0, count_);

                m_readPos += count_;
            }
            
            return bytes;
        }

        /// <summary>
        /// Low byte first: bytes 34 12 read as 0x1234.
        /// </summary>
        public short ReadInt16()
        {
            StreamCheck(2);

            short rvalue = (short)(m_bytes[m_readPos] | (m_bytes[m_readPos + 1] << 8));

            m_readPos += 2;
            
            return rvalue;
        }

        public int ReadInt32()
        {
            StreamCheck(4);

            // Four bytes, lowest first, as Write(int) stores them.
            int rvalue = m_bytes[m_readPos] | (m_bytes[m_readPos + 1] << 8) |
                                    (m_bytes[m_readPos + 2] << 16) | (m_bytes[m_readPos + 3] << 24);

            m_readPos += 4;
            
            return rvalue;
        }

        /// <summary>
        /// Two 32-bit halves, low half first: bytes 01 00 00 00 02 00 00 00 give
        /// 0x0000000200000001.
        /// </summary>
        public long ReadInt64()
        {
            StreamCheck(8);

            uint num1 = (uint)((m_bytes[m_readPos]) |
                               (m_bytes[m_readPos + 1] << 8)  |
                               (m_bytes[m_readPos + 2] << 16) | 
                               (m_bytes[m_readPos + 3] << 24));

            uint num2 = (uint)((m_bytes[m_readPos + 4]) | 
                               (m_bytes[m_readPos + 5] << 8)  | 
                               (m_bytes[m_readPos + 6] << 16) | 
                               (m_bytes[m_readPos + 7] << 24));
            
            ulong rvalue = ((ulong)num2 << 32) | num1;

            m_readPos += 8;

            return (long)rvalue;
        }

        /// <summary>
        /// The four bytes are reinterpreted as float bits through a pointer, with no numeric
        /// conversion, matching Write(float).
        /// </summary>
        public unsafe float ReadFloat()
        {
            StreamCheck(4);

            uint rvalue = (uint)(m_bytes[m_readPos] | 
                                (m_bytes[m_readPos + 1] << 8)  |
                                (m_bytes[m_readPos + 2] << 16) | 
                                (m_bytes[m_readPos + 3] << 24));

            m_readPos += 4;

            return *(float*)&rvalue;
        }

        public unsafe double ReadDouble()
        {
            StreamCheck(8);

            uint num1 = (uint)((m_bytes[m_readPos]) | 
                               (m_bytes[m_readPos + 1] << 8)  | 
                               (m_bytes[m_readPos + 2] << 16) | 
                               (m_bytes[m_readPos + 3] << 24));

            uint num2 = (uint)((m_bytes[m_readPos + 4]) | 
                               (m_bytes[m_readPos + 5] << 8)  |
                               (m_bytes[m_readPos + 6] << 16) |
                               (m_bytes[m_readPos + 7] << 24));

            ulong rvalue = ((ulong)num2 << 32) | num1;

            m_readPos += 8;

            return *(double*)&rvalue;
        }

        /// <summary>
        /// Returns empty instead of throwing when fewer than count_ bytes remain; like every Peek
        /// method it leaves the read cursor where it was.
        /// </summary>
        public string PeekString(int count_)
        {
            if (m_readPos + count_ > m_size)
            {
                return string.Empty;
            }
            return PacketEncoding.GetString(PeekBytes(count_));
        }

        public byte[] PeekBytes(int count_)
        {
            // Throws like ReadBytes when too few bytes remain, but leaves the cursor in place.
            StreamCheck(count_);

            byte[] bytes = new byte[count_];

            Array.Copy(m_bytes, m_readPos, bytes, 0, count_);

            return bytes;
        }

        public byte PeekByte()
        {
            StreamCheck(1);

            return m_bytes[m_readPos];
        }
        
        public short PeekInt16()
        {
            StreamCheck(2);

            return (short)(m_bytes[m_readPos] | (m_bytes[m_readPos + 1] << 8));
        }

        /// <summary>
        /// Same byte order as ReadInt32, without moving the cursor.
        /// </summary>
        public int PeekInt32()
        {
            StreamCheck(4);

            return(m_bytes[m_readPos]                | 
                  (m_bytes[m_readPos + 1] << 8)      | 
                  (m_bytes[m_readPos + 2] << 16)     | 
                  (m_bytes[m_readPos + 3]) << 24);
        }

        public long PeekInt64()
        {
            StreamCheck(8);

            uint num1 = (uint)((m_bytes[m_readPos])         | 
                               (m_bytes[m_readPos + 1] << 8)| 
                               (m_bytes[m_readPos + 2] << 16) | 
                               (m_bytes[m_readPos + 3] << 24));

            uint num2 = (uint)((m_bytes[m_readPos + 4])     | 
                               (m_bytes[m_readPos + 5] << 8)| 
                               (m_bytes[m_readPos + 6] << 16)| 
                               (m_bytes[m_readPos + 7] << 24));
            
            return (long)(((ulong)num2 << 32) | num1);
        }

        public unsafe float PeekFloat()
        {
            StreamCheck(4);

            uint rvalue = (uint)((m_bytes[m_readPos]      | 
                           (m_bytes[m_readPos + 1] << 8)| 
                           (m_bytes[m_readPos + 2] << 16)| 
                           (m_bytes[m_readPos + 3] << 24)));

            return *(float*)&rvalue;
        }

        public unsafe double PeekDouble()
        {
            StreamCheck(8);

            uint num1 = (uint)((m_bytes[m_readPos]) | 
                               (m_bytes[m_readPos + 1] << 8)| 
                               (m_bytes[m_readPos + 2] << 16)| 
                               (m_bytes[m_readPos + 3] << 24));

            uint num2 = (uint)((m_bytes[m_readPos + 4]) |
                               (m_bytes[m_readPos + 5] << 8)| 
                               (m_bytes[m_readPos + 6] << 16)| 
                               (m_bytes[m_readPos + 7] << 24));
            
            ulong rvalue = ((ulong)num2 << 32) | num1;

            return *(double*)&rvalue;
        }    

        public PacketBuffer Write(byte[] data_)
        {
            return Write(data_, data_.Length);
        }

        public PacketBuffer Write(bool value_)
        {
            return Write((byte)(value_ ? 1: 0));
        }

        public PacketBuffer Write(char value_)
        {
            return Write((byte)value_);
        }

        public PacketBuffer Write(ushort value_)
        {
            return Write((short)value_);
        }

        public PacketBuffer Write(uint value_)
        {
            return Write((int)value_);
        }

        public PacketBuffer Write(ulong value_)
        {
            return Write((long)value_);
        }

        /// <summary>
        /// Writes GuidSize bytes of ToByteArray, read back by ReadGuid.
        /// </summary>
        public PacketBuffer Write(Guid value_)
        {
            return Write(value_.ToByteArray(), GuidSize);
        }

        public PacketBuffer Write(kvMessageType value_)
        {
            return Write((byte)value_);
        }

        public PacketBuffer Write(kvKey value_)
        {
            return Write((byte)value_);
        }

        public PacketBuffer Write(kvDataType value_)
        {
            return Write((byte)value_);
        }

        /// <summary>
        /// No length prefix and nothing at all for null or empty, so the reader has to know the
        /// byte count, as ReadStringWithLen(count_) does.
        /// </summary>
        public PacketBuffer WriteString(string value_)  // -- write string without the terminator
        {
            if (string.IsNullOrEmpty(value_))
            {
                return this;
            }
            
            Write(PacketEncoding.GetBytes(value_));
           
            return this;
        }

        /// <summary>
        /// Null is written as empty, so it reads back as an empty string; the output is a 4-byte
        /// count of the encoded bytes followed by those bytes.
        /// </summary>
        public PacketBuffer WriteStringWithLen(String value_)
        {
            if (value_ == null)
            {
                value_ = string.Empty;
            }

            byte[] str = PacketEncoding.GetBytes(value_);

            Write(str.Length);
            Write(str);

            return this;
        }

        /// <summary>
        /// Writes Length and only the first Length bytes of the backing array, not its spare
        /// capacity.
        /// </summary>
        public PacketBuffer WriteBlobWithLen(PacketBuffer value_)
        {
            this.Write(value_.Length);

            return Write(value_.RawUnsafeBuffer, value_.Length);
        }

        public PacketBuffer WriteBlobWithLen(byte[] value_)
        {
            this.Write(value_.Length);

            return Write(value_, value_.Length);
        }

        public PacketBuffer Write(PacketBuffer value_, int index_, int length_)
        {
            return Write(value_.RawUnsafeBuffer, index_, length_);
        }

        /// <summary>
        /// Copies at the write cursor: bytes before the old Length are overwritten and Length grows
        /// only past its old end. Length 10 with the cursor moved back to 4, writing 3 bytes
        /// overwrites 4 to 6 and leaves Length 10, cursor 7.
        /// </summary>
        public PacketBuffer Write(byte [] data_, int index_, int length_)
        {
            if (data_ == null || index_ < 0 || index_ + length_ > data_.Length)
            {
                throw new ArgumentOutOfRangeException();
            }

            // Must come before the copy, since growing replaces m_bytes.
            EnsureCapacity(m_writePos + length_);

            Array.Copy(data_, index_, m_bytes, m_writePos, length_);

            m_writePos += length_;
            
            // Length only grows: writing inside the valid bytes leaves it unchanged.
            m_size = Math.Max(m_size, m_writePos);

            return this;
        }

        /// <summary>
        /// Writes at the current position - extends Length and advances the write pointer
        /// </summary>
        /// <param name="data_">The array to write.</param>
        /// <param name="length_">Number of bytes from data_ to write.</param>
        /// <returns></returns>
        public PacketBuffer Write(byte[] data_, int length_)
        {
            return Write(data_, 0, length_);
        }

        /// <summary>
        /// Writes a byte - extends Length and advances the write pointer
        /// </summary>
        /// <param name="value_"></param>
        /// <returns></returns>
        public PacketBuffer Write(byte value_)
        {
            EnsureCapacity(m_writePos + 1);
            
            m_bytes[m_writePos] = value_;
            
            m_writePos++;
            
            m_size = Math.Max(m_size, m_writePos);
            
            return this;
        }

        /// <summary>
        /// Writes an Int16 - extends Length and advances the write pointer
        /// </summary>
        /// <param name="value_"></param>
        /// <returns></returns>
        public PacketBuffer Write(short value_)
        {
            // Low byte first, the order ReadInt16 expects.
            EnsureCapacity(m_writePos + 2);

            m_bytes[m_writePos] = (byte)value_;
            m_bytes[m_writePos + 1] = (byte)(value_ >> 8);

            m_writePos += 2;
            
            m_size = Math.Max(m_size, m_writePos);
            
            return this;
        }

        /// <summary>
        /// Writes an Int32 - extends Length and advances the write pointer
        /// </summary>
        /// <param name="value_"></param>
        /// <returns></returns>
        public PacketBuffer Write(int value_)
        {
            EnsureCapacity(m_writePos + 4);

            m_bytes[m_writePos] = (byte)value_;
            m_bytes[m_writePos + 1] = (byte)(value_ >> 8);
            m_bytes[m_writePos + 2] = (byte)(value_ >> 16);
            m_bytes[m_writePos + 3] = (byte)(value_ >> 24);

            m_writePos += 4;
            
            m_size = Math.Max(m_size, m_writePos);
            
            return this;
        }

        /// <summary>
        /// Writes an Int64 - extends Length and advances the write pointer
        /// </summary>
        /// <param name="value_"></param>
        /// <returns></returns>
        public PacketBuffer Write(long value_)
        {
            EnsureCapacity(m_writePos + 8);

            m_bytes[m_writePos]     = (byte)value_;
            m_bytes[m_writePos + 1] = (byte)(value_ >> (1 * 8));
            m_bytes[m_writePos + 2] = (byte)(value_ >> (2 * 8));
            m_bytes[m_writePos + 3] = (byte)(value_ >> (3 * 8));
            m_bytes[m_writePos + 4] = (byte)(value_ >> (4 * 8));
            m_bytes[m_writePos + 5] = (byte)(value_ >> (5 * 8));
            m_bytes[m_writePos + 6] = (byte)(value_ >> (6 * 8));
            m_bytes[m_writePos + 7] = (byte)(value_ >> (7 * 8));

            m_writePos += 8;

            m_size = Math.Max(m_size, m_writePos);

            return this;
        }

        /// <summary>
        /// Writes a float - extends Length and advances the write pointer
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public unsafe PacketBuffer Write(float value)
        {
            EnsureCapacity(m_writePos + 4);

            // Copies the float's bits unchanged; ReadFloat reverses this.
            uint num = *(uint*)&value;
            
            m_bytes[m_writePos]      = (byte)num;
            m_bytes[m_writePos + 1]  = (byte)(num >> 8);
            m_bytes[m_writePos + 2]  = (byte)(num >> 16);
            m_bytes[m_writePos + 3]  = (byte)(num >> 24);

            m_writePos += 4;

            m_size = Math.Max(m_size, m_writePos);

            return this;
        }

        /// <summary>
        /// Writes a double - extends Length and advances the write pointer
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public unsafe PacketBuffer Write(double value)
        {
            EnsureCapacity(m_writePos + 8);

            // Copies the double's bits unchanged; ReadDouble reverses this.
            ulong num = (ulong)(*(long*)&value);

            m_bytes[m_writePos]     = (byte)num;
            m_bytes[m_writePos + 1] = (byte)(num >> (1 * 8));
            m_bytes[m_writePos + 2] = (byte)(num >> (2 * 8));
            m_bytes[m_writePos + 3] = (byte)(num >> (3 * 8));
            m_bytes[m_writePos + 4] = (byte)(num >> (4 * 8));
            m_bytes[m_writePos + 5] = (byte)(num >> (5 * 8));
            m_bytes[m_writePos + 6] = (byte)(num >> (6 * 8));
            m_bytes[m_writePos + 7] = (byte)(num >> (7 * 8));

            m_writePos += 8;

            m_size = Math.Max(m_size, m_writePos);

            return this;
        }

        /// <summary>
        /// String representation of the packet buffer.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Decodes only the valid bytes with PacketEncoding.
            return PacketEncoding.GetString(m_bytes, 0, m_size);
        }
    }

    /// <summary>
    /// A start index and an exclusive end from the pattern searches; Empty, with both at -1, means
    /// not found.
    /// </summary>
    public class PatternRange
    {
        public PatternRange(int start_,  int end_)
        {
            start = start_;
            end   = end_;
        }

        public int Length 
        { 
            // 0 when either end is negative, so Empty has Length 0.
            get { return ((start < 0) || (end < 0)) ? 0: end - start; }
        }

        public override bool Equals(object obj)
        {
            return (obj is PatternRange) ? this == (PatternRange)obj: false;
        }

        public override int GetHashCode()
        {
            // Combines start and end so that ranges equal under == hash alike.
            return unchecked(17 * 23 + start.GetHashCode()) * 23 + end.GetHashCode();
        }

        /// <summary>
        /// Equal when start and end match, so a search result can be compared with Empty; both
        /// operands must be non-null since their fields are read directly.
        /// </summary>
        public static bool operator == (PatternRange x, PatternRange y)
        {
            return x.start == y.start &&
                   x.end   == y.end;
        }
        
        public static bool operator != (PatternRange x, PatternRange y)
        {
            return !(x == y);
        }

        public int start;
        public int end;
        public readonly static PatternRange Empty = new PatternRange(-1, -1);
    }

    /// <summary>
    /// All string and byte conversions of PacketBuffer go through StringEncoding, so text written
    /// by one method is decoded with the same table by another; assigning the field changes it for
    /// every buffer.
    /// </summary>
    public class PacketEncoding
    {
        public static Encoding StringEncoding = System.Text.Encoding.GetEncoding(437);

        public static string GetString(List<byte> bytes_)
        {
            return PacketEncoding.StringEncoding.GetString(bytes_.ToArray());
        }

        public static string GetString(byte[] bytes_)
        {
            return PacketEncoding.StringEncoding.GetString(bytes_);
        }

        public static string GetString(byte[] bytes_, int index_, int count_)
        {
            return PacketEncoding.StringEncoding.GetString(bytes_, index_, count_);
        }

        public static byte[] GetBytes(String data_)
        {
            return StringEncoding.GetBytes(data_);
        }
    }

    public static class Extensions
    {
        /// <summary>
        /// Removes the XML declaration if present in the XMLModelStack (expects the packets to be handled by an XMLModelStack only).
        /// The XMLSerializer will not serialize a byte array that contains an XML declaration.
        /// </summary>
        public static void StripXmlDeclaration(this PacketBuffer pb_, MemoryStream ms_)
        {
            int index = pb_.GetPatternPosition("<?", PacketEncoding.StringEncoding);
            
            if (index >= 0)
            {
                string endOfDecl = "?>\n";
                
                int endPos       = pb_.GetPatternPosition(index, endOfDecl, PacketEncoding.StringEncoding);

                if (endPos < 0)
                {
                    endOfDecl = "?>\r";
                    endPos    = pb_.GetPatternPosition(index, endOfDecl, PacketEncoding.StringEncoding);

                    if (endPos < 0)
                    {
                        endOfDecl = "?>\n";
                        endPos    = pb_.GetPatternPosition(index, endOfDecl, PacketEncoding.StringEncoding);

                        if (endPos < 0)
                        {
                            endOfDecl = "?>";
                            endPos    = pb_.GetPatternPosition(index, endOfDecl, PacketEncoding.StringEncoding);
                        }
                    }
                }

                if (endPos > index)
                {
                    pb_.RemoveRange(index, endPos + endOfDecl.Length - index);
                }
            }
        }

        /// <summary>
        /// Copies length_ bytes from start_ into a new array; start_ and length_ are each checked
        /// against the array length, and Buffer.BlockCopy throws ArgumentException when together
        /// they run past the end.
        /// </summary>
        public static byte[] Extract(this byte[] data_, int start_, int length_)
        {
            if (start_ >  data_.Length || start_ < 0)
            {
                throw new ArgumentOutOfRangeException("start out of range [0 .. data.Length]");
            }

            if (length_ > data_.Length || length_ < 1)
            {
                throw new ArgumentOutOfRangeException("length out of range [1 .. data.Length]");
            }

            byte[] result = new byte[length_];

            Buffer.BlockCopy(data_, start_, result, 0, length_);
    
            return result;
        }

        /// <summary>
        /// Null gives null; otherwise a new array with the same bytes.
        /// </summary>
        public static byte [] CloneBlob(this byte[] data_)
        {
            if (data_ == null)
            {
                return null;
            }

            byte[] clone = new byte[data_.Length];

            Buffer.BlockCopy(data_, 0, clone, 0, data_.Length);
    
            return clone;
        }

        /// <summary>
        /// Builds a dictionary where a later element with an existing key replaces the earlier
        /// value; log is used only for the warning on each duplicate. Keys a, b, a give two
        /// entries, with a holding the third element's value.
        /// </summary>
        public static Dictionary<TKey, TElement> ToDictionaryLastDuplicateWins<TSource, TKey, TElement>(this IEnumerable<TSource> source,
                                                                                                        ILogger log, Func<TSource, TKey> keySelector,
                                                                                                                     Func<TSource, TElement> elementSelector)
        {
            if (source == null) 
            {
                throw new ArgumentNullException("source");
            }

            if (keySelector == null)
            {
                throw new ArgumentNullException("keySelector");
            }

            if (elementSelector == null)
            {
                throw new ArgumentNullException("elementSelector");
            }

            var result = new Dictionary<TKey, TElement>();

            foreach (TSource element in source)
            {
                var key = keySelector(element);

                if (result.ContainsKey(key))
                {
                    log.Warning("Duplicate key detected: '" + key + "'");
                }

                result[key] = elementSelector(element);
            }

            return result;
        }

        /// <summary>
        /// Enum type name and value name joined by a dot: eTransportError.IoError gives
        /// eTransportError.IoError.
        /// </summary>
        public static string GetFullName(this Enum enum_)
        {
            return enum_.GetType().Name + "." + enum_.ToString();
        }
    }
}
