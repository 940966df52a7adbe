/*
 * Holds a growable byte array whose first Length bytes are the message, with separate read and
 * write heads into that range. Writers put values at the write head, low byte first, and grow the
 * array through EnsureCapacity. Readers take values from the read head and throw
 * EndOfStreamException through StreamCheck when too few bytes remain; the Peek methods decode the
 * same way but leave the head where it is. InsertRange and RemoveRange shift bytes and move both
 * heads so they keep pointing at the same data. Text goes through PacketEncoding, and the pattern
 * methods scan only the used bytes, returning -1 or PatternRange.Empty when nothing matches.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace prineTia.Framework
{
    /// <summary>
    /// Most Write methods and both range editors return this, so calls can be chained: new
    /// PacketBuffer().Write((byte)2).WriteStringWithLen("AB") leaves the bytes 02 02 00 00 00 41
    /// 42, with Length 7 and the write head at 7.
    /// </summary>
    public class PacketBuffer
    {
        #region Public constructors

        /// <summary>
        /// Public constructor to create a new packet buffer with the underlying data with the size
        /// to be the default size
        /// </summary>
        public PacketBuffer() : this(c_minCap)
        {
        }

        /// <summary>
        /// Public constructor to create a new packet buffer with the underlying data to
        /// be the values copied from another packet buffer instances data. The new size
        /// of the packet buffer instance will be the length of the icopied data
        /// </summary>
        public PacketBuffer(PacketBuffer other_)
        {
            // Only the other buffer's used bytes are copied, so Capacity equals Length. Both heads
            // start at 0, so a following Write overwrites from the front rather than appending.
            m_bytes = other_.GetRangeCopy(0, other_.Length);
            m_size = other_.Length;
        }

        /// <summary>
        /// Public constructor to create a new packet buffer with the underlying data to
        /// be clear with a user specified length. The length of the packet buffer
        /// will be set to the capacity that's passed in how ever no data will be
        /// in the underlying packet data buffer.
        /// <exception cref="ArgumentOutOfRangeException">
        /// Raised if the capacity has been set below 0.
        /// </exception>
        /// </summary>
        public PacketBuffer(int capacity_)
        {
            // Only the backing array is sized here. Length and both heads stay 0, so new
            // PacketBuffer(64) has Capacity 64 and Length 0.
            if (capacity_ < 0)
                throw new ArgumentOutOfRangeException("PacketBuffer(1)");

            m_bytes = new byte[capacity_];
        }

        /// <summary>
        /// A public constructor which creates a new packet buffer from you passing in a byte array
        /// of data. You pass it a signal for whether to copy it or not.
        /// </summary>
        public PacketBuffer(byte[] data_, bool fCopy_)
            : this(data_, 0, data_.Length, fCopy_)
        {
        }

        /// <summary>
        /// A packet buffer over a copy of the given bytes.
        /// </summary>
        public PacketBuffer(byte[] data_)
            : this(data_, true)
        {
        }

        /// <summary>
        /// A public constructor which creates a new packet buffer from you passing in a byte array
        /// of data. You can specify the start index and the length of the bytes to use.
        /// </summary>
        public PacketBuffer(byte[] data_, int start_, bool fCopy_)
            : this(data_, start_, data_.Length - start_, fCopy_)
        {
        }

        /// <summary>
        /// A public constructor which creates a new packet buffer from you passing in a byte array
        /// of data. You can specify the start index and the length of the bytes to use.
        /// <exception cref="ArgumentOutOfRangeException">
        /// Raised if the start value is below 0 or if the start value + the length value is
        /// greater than or equal to the length of the buffer being passed in.
        /// </exception>
        /// </summary>
        public PacketBuffer(byte[] data_, int start_, int length_, bool fCopy_)
        {
            if (start_ < 0)
                throw new ArgumentOutOfRangeException("Start is < 0");

            // start_ + length_ may equal data_.Length, so a range that runs to the end of the
            // array is accepted; for example start 2 and length 8 on 10 bytes passes.
            if ((start_ + length_) > data_.Length)
                throw new ArgumentOutOfRangeException("Start is >= length");

            if (fCopy_)
            {
                // In copy mode the new array is exactly length_ bytes long. Reading starts at 0
                // and the write head sits at the end, so later writes append.
                m_size = length_;
                m_bytes = new byte[length_];
                m_readPos = 0;
                m_writePos = m_size;
                Buffer.BlockCopy(data_, start_, m_bytes, 0, length_);
            }
            else
            {
                // In share mode the caller's array becomes the backing store without a copy, so a
                // change on either side is seen by the other. Length is counted from index 0 up to
                // start_ + length_, and the read head begins at start_. For example, a 10-byte
                // array with start 2 and length 5 gives Length 7, reads from 2 and writes at 7.
                // The bytes before start_ stay inside the range seen by the indexer, GetRangeCopy
                // and the pattern search.
                m_bytes = data_;
                m_size = start_ + length_;
                m_readPos = start_;
                m_writePos = m_size;
            }
        }

        #endregion

        #region Data members

        /// <summary>
        /// Lock an instance of a sync root object if you wish to keep this object thread
        /// safe. You will have to lock and unlock this object manually in code where its needed.
        /// </summary>
        private readonly object m_SyncRoot = new object();

        /// <summary>
        /// Used as the default capacity, as the array size after DetachFromBuffer, and as the first
        /// capacity when EnsureCapacity grows an empty array.
        /// </summary>
        private const int c_minCap = 4; // (must be >= 0)
        /// <summary>
        /// Marshal.SizeOf of Guid is 16, the byte count that ReadGuid and Write(Guid) move.
        /// </summary>
        public static int GuidSize = Marshal.SizeOf(typeof(Guid));

        /// <summary>
        /// The underlying bytes of this packet
        /// </summary>
        private int m_size;
        /// <summary>
        /// The next byte the Read methods consume. Seek and the ReadPosition setter clamp it to
        /// 0..m_size.
        /// </summary>
        private int m_readPos;
        /// <summary>
        /// Where the next Write lands. It may sit before m_size, in which case writes overwrite
        /// existing bytes before extending the data.
        /// </summary>
        private int m_writePos;
        /// <summary>
        /// Its length is Capacity, which may exceed m_size, the count of valid bytes at its front.
        /// </summary>
        private byte[] m_bytes;

        #endregion

        #region Public members

        /// <summary>
        /// Lock an instance of a sync root object if you wish to keep this object thread
        /// safe. You will have to lock and unlock this object manually in code where its needed.
        /// </summary>
        public object SyncRoot
        {
            get
            {
                // Nothing in this class locks this object. Access is serialized only between
                // callers that all lock it themselves.
                return m_SyncRoot;
            }
        }

        /// <summary>
        /// Get the length of the packet data
        /// </summary>
        public int Length
        {
            get
            {
                return m_size;
            }
        }

        /// <summary>
        /// Get the capacity of the underlying packet data buffer
        /// </summary>
        public int Capacity
        {
            get
            {
                // This is the array length, not the data count; bytes between Length and Capacity
                // are not part of the message.
                return m_bytes.Length;
            }
        }

        /// <summary>
        /// Get/Set a byte value at a specific index position of the packet buffer
        /// </summary>
        public byte this[int index_]
        {
            get
            {
                // Casting to uint folds the negative check into one comparison: -1 becomes
                // 4294967295, which is at least any m_size. The bound is Length rather than
                // Capacity, so spare array bytes cannot be reached through the indexer.
                if ((uint)index_ >= (uint)m_size)
                    throw new ArgumentOutOfRangeException("this.get");

                return m_bytes[index_];
            }
            set
            {
                if ((uint)index_ >= (uint)m_size)
                    throw new ArgumentOutOfRangeException("this.set");

                m_bytes[index_] = value;
            }
        }

        /// <summary>
        /// Not a deep copy
        /// </summary>
        public byte[] RawUnsafeBuffer
        {
            // Returns the backing array itself, and only its first Length bytes are data. A later
            // growth in EnsureCapacity swaps in a new array, so a reference held from here stops
            // seeing new writes.
            get { return m_bytes; }
        }

        /// <summary>
        /// Clear the underlying packet data
        /// </summary>
        public void Clear()
        {
            if (m_size <= 0)
                return;

            // Only the used bytes are zeroed and the capacity is kept. An already empty buffer
            // returns early, since its heads are already 0.
            Array.Clear(m_bytes, 0, m_size);
            m_size = 0;
            m_readPos = 0;
            m_writePos = 0;
        }

        /// <summary>
        /// Get a string copy of the packet data from a specific index postion and length
        /// <exception cref="ArgumentOutOfRangeException">
        /// Raised if the index or the length have been set below 0
        /// </exception>
        /// <exception cref="ArgumentException">
        /// Raised if the length of the packet data minus the index postion is smaller then the count as the
        /// data will then be invalid.
        /// </exception>
        /// </summary>
        public string GetRangeCopyAsString(int index_, int count_)
        {
            if (index_ < 0 || count_ < 0)
                throw new ArgumentOutOfRangeException("GetRangeCopyAsString");

            // m_size - index_ < count_ rejects spans that run past Length. For example, with
            // Length 10, index 8 and count 3 it fails because only 2 bytes remain.
            if ((m_size - index_) < count_)
                throw new ArgumentException("Invalid offset_");

            // Decoded through PacketEncoding, so each byte becomes one code page 437 character.
            return PacketEncoding.GetString(m_bytes, index_, count_);
        }

        /// <summary>
        /// Get a byte copy of the packet data from a specific index postion and length
        /// <exception cref="ArgumentOutOfRangeException">
        /// Raised if the index or the length have been set below 0
        /// </exception>
        /// <exception cref="ArgumentException">
        /// Raised if the length of the packet data minus the index postion is smaller then the count as the
        /// data will then be invalid.
        /// </exception>
        /// </summary>
        public byte[] GetRangeCopy(int index_, int count_)
        {
            if (index_ < 0 || count_ < 0)
                throw new ArgumentOutOfRangeException("GetRangeCopy");

            if ((m_size - index_) < count_)
                throw new ArgumentException("Invalid offset_");

            var data = new byte[count_];
            Array.Copy(m_bytes, index_, data, 0, count_);
            return data;
        }

        /// <summary>
        /// Get a byte copy upto N bytes of the packet data from a specific index postion
        /// </summary>
        public byte[] GetRangeCopyUpto(int index_, int count_)
        {
            if (index_ < 0 || count_ < 0)
                throw new ArgumentOutOfRangeException("GetRangeCopyUpto");

            // The count is trimmed to the bytes left after index_. For example, Length 10, index 7
            // and count 5 returns 3 bytes.
            count_ = Math.Min(m_size - index_, count_);
            var data = new byte[count_];
            Array.Copy(m_bytes, index_, data, 0, count_);
            return data;
        }

        /// <summary>
        /// Attach a buffer of data to the packeat buffer
        /// </summary>
        public void Attach(byte[] buffer_)
        {
            Attach(buffer_, buffer_.Length);
        }

        /// <summary>
        /// Attach a buffer of data to the packeat buffer
        /// </summary>
        public void Attach(byte[] buffer_, int length_)
        {
            // The array is adopted without a copy. Reading restarts at 0 and the write head goes
            // to length_, so new writes append after the attached data.
            m_bytes = buffer_;
            m_size = length_;
            m_readPos = 0;
            m_writePos = length_;
        }

        /// <summary>
        /// Detach from the attached buffer and clear it
        /// </summary>
        public void DetachFromBuffer()
        {
            m_bytes = null;  // Release to GC
            // A fresh array of c_minCap bytes replaces the attached one, which is left as it was.
            // Length and both heads become 0.
            m_bytes = new byte[c_minCap];
            m_writePos = m_readPos = m_size = 0;
        }

        /// <summary>
        /// Insert bytes into a specific index position of the packet buffer
        /// <exception cref="ArgumentOutOfRangeException">
        /// Raised if the index value specified is outside the length of the
        /// packet buffer.
        /// </exception>
        /// </summary>
        public PacketBuffer InsertRange(int index_, byte[] bytes_, int length_)
        {
            // index_ may equal m_size, which appends the bytes at the end.
            if ((uint)index_ > (uint)m_size)
                throw new ArgumentOutOfRangeException("InsertRange");

            var byteCount = length_;
            // A zero or negative length inserts nothing and leaves the heads alone.
            if (byteCount <= 0)
                return this;

            // The array is grown first so that the shift and the copy below stay inside it.
            EnsureCapacity(m_size + byteCount);
            if (index_ < m_size)
                Array.Copy(m_bytes, index_, m_bytes, index_ + byteCount, m_size - index_);
            Array.Copy(bytes_, 0, m_bytes, index_, length_);
            // m_size must grow before the seeks below, because Seek clamps to m_size and would
            // otherwise stop a head short.
            m_size += byteCount;


            // A head at or after the insertion point moves forward by length_ so it keeps pointing
            // at the same byte. A head exactly at index_ also moves and lands after the inserted
            // bytes: read head 1 with 2 bytes inserted at 1 becomes 3.
            if (m_readPos >= index_)
                SeekRead(length_, SeekOrigin.Current);

            if (m_writePos >= index_)
                SeekWrite(length_, SeekOrigin.Current);

            return this;
        }

        /// <summary>
        /// Remove a range from the packet buffer
        /// <exception cref="ArgumentOutOfRangeException">
        /// Raised if the index or the range count value is outside the length of the
        /// packet buffer.
        /// </exception>
        /// </summary>
        public PacketBuffer RemoveRange(PatternRange pr_)
        {
            // PatternRange.Empty has Length 0, so passing it throws ArgumentException here rather
            // than removing nothing.
            if (pr_.Length <= 0)
                throw new ArgumentException("Invalid range");

            // A PatternRange end is exclusive, so exactly Length bytes from start are removed.
            return RemoveRange(pr_.start, pr_.Length);
        }

        /// <summary>
        /// Remove a range from the packet buffer
        /// <exception cref="ArgumentOutOfRangeException">
        /// Raised if the index or the length value is outside the length of the
        /// packet buffer.
        /// </exception>
        /// </summary>
        public PacketBuffer RemoveRange(int index_, int length_)
        {
            if (index_ < 0 || length_ < 0)
                throw new ArgumentOutOfRangeException(string.Format("RemoveRange: {0}({1}), {2}({3})", "index_", index_, "length_", length_));

            // Same bound as GetRangeCopy: the removed span must lie within Length.
            if ((m_size - index_) < length_)
                throw new ArgumentException(string.Format("Invalid offset_: {0}({1})-{2}({3}) < {4}({5})", "m_size", m_size, "index_", index_, "length_", length_));

            var byteCount = length_;
            if (byteCount <= 0)
                return this;

            // m_size is reduced first because it marks both where the tail copy ends and where the
            // bytes to clear begin.
            m_size -= byteCount;

            // The tail after the removed block moves left over it. Removing 2 bytes at 1 from
            // "ABCDE" gives "ADE".
            if (index_ < m_size)
                Array.Copy(m_bytes, index_ + byteCount, m_bytes, index_, m_size - index_);

            // The bytes freed past the new end are zeroed, so the array past Length holds no
            // leftover data.
            Array.Clear(m_bytes, m_size, byteCount);

            //shorts readPos/writePos if they are after the data removed
            if (m_readPos > index_)
            {
                //you've deleted the data they were after, seek back to start of deleted data.
                if (m_readPos < (index_ + length_))
                    m_readPos = index_;
                else
                    Seek(ref m_readPos, -length_, SeekOrigin.Current);
            }

            // The write head follows the same rule as the read head above. For example, removing 3
            // bytes at 2 moves a head at 4 to 2 and a head at 8 to 5, and leaves a head at 1
            // alone.
            if (m_writePos > index_)
            {
                //you've deleted the data they were after, seek back to start of deleted data.
                if (m_writePos < (index_ + length_))
                    m_writePos = index_;
                else
                    Seek(ref m_writePos, -length_, SeekOrigin.Current);
            }
            return this;
        }

        /// <summary>
        /// Ensure that the size of the packet buffer is in bounds
        /// <exception cref="ArgumentOutOfRangeException">
        /// Raised if the capacity value is smaller then the size of the packet buffer or the
        /// specified value is less than 0
        /// </exception>
        /// </summary>
        public void EnsureCapacity(int min)
        {
            //If I'm trying to write few bytes to a buffer check it has capacity.
            //Good to make it an exponential growth, but if you don't want to change 
            //capacity a lot then just do something like below.

            if (m_bytes.Length >= min)
                return;

            // Capacity doubles (4, 8, 16 and so on), and an empty array starts at c_minCap. If
            // doubling is still short, it jumps straight to min: a capacity of 4 asked for 6
            // becomes 8, and asked for 20 becomes 20.
            int newCapacity = (m_bytes.Length == 0) ? c_minCap : m_bytes.Length * 2;
            if (newCapacity < min)
                newCapacity = min;

            if (newCapacity == m_bytes.Length)
                return;

            if (newCapacity < m_size)
                throw new ArgumentOutOfRangeException("EnsureCapacity");

            if (newCapacity > 0)
            {
                var tmpBuffer = new byte[newCapacity];
                // Only the valid bytes are carried into the new array. InsertRange relies on this
                // happening before it raises m_size.
                if (m_size > 0)
                    Array.Copy(m_bytes, 0, tmpBuffer, 0, m_size);

                m_bytes = tmpBuffer;
            }
            else
                m_bytes = new byte[0];
        }

        /// <summary>
        /// Get the range of the pattern that's passed in from the packet data.
        /// </summary>
        public PatternRange GetPatternRange(string patStart_, string patEnd_, Encoding encoding_)
        {
            // Both patterns are encoded with encoding_. The start pattern is searched from 0, and
            // the end pattern from the position the start was found at plus the start string's
            // character count. The returned end is exclusive, so with "<" and ">"
            // on "<A>" the result is start 0 and end 3, Length 3.
            int mplSpos = GetPatternPosition(0, patStart_, encoding_);
            int mplEpos = GetPatternPosition(mplSpos + patStart_.Length, patEnd_, encoding_);

            if (mplSpos < 0 || mplEpos < 0)
                return PatternRange.Empty;

            return new PatternRange(mplSpos, mplEpos + patEnd_.Length);
        }

        /// <summary>
        /// Get the range of the pattern that's passed in from the packet data.
        /// </summary>
        public PatternRange GetPatternRange(byte patStart_, byte patEnd_)
        {
            // The byte form searches for the end byte from the index after the start byte. On
            // "xAyBz" with 'A' and 'B' it finds 1 and 3 and returns the range (1, 4).
            int mplSpos = GetPatternPosition(0, patStart_);
            int mplEpos = GetPatternPosition(mplSpos + 1, patEnd_);

            if (mplSpos < 0 || mplEpos < 0)
                return PatternRange.Empty;

            return new PatternRange(mplSpos, mplEpos + 1);
        }

        /// <summary>
        /// Get the position of a pattern that's passed in from the packet data and with a specific start index
        /// </summary>
        public int GetPatternPosition(int start_, string pattern_, Encoding encoding_)
        {
            // The pattern is encoded with the caller's encoding, which need not be
            // PacketEncoding's code page.
            return GetPatternPosition(start_, encoding_.GetBytes(pattern_));
        }

        /// <summary>
        /// Get the position of a pattern that's passed in from the packet data at a starting index of 0
        /// </summary>
        public int GetPatternPosition(string pattern_, Encoding encoding_)
        {
            return GetPatternPosition(0, encoding_.GetBytes(pattern_));
        }

        /// <summary>
        /// Get the position of a pattern that's passed in from the packet data at a starting index of 0
        /// </summary>
        public int GetPatternPosition(byte bt_)
        {
            return GetPatternPosition(0, new[] { bt_ });
        }

        /// <summary>
        /// Get the position of a pattern that's passed in from the packet data with a specific start index
        /// </summary>
        public int GetPatternPosition(int start_, byte bt_)
        {
            return GetPatternPosition(start_, new[] { bt_ });
        }

        /// <summary>
        /// Get the position of a pattern that's passed in from the packet data at a starting index of 0
        /// </summary>
        public int GetPatternPosition(char ch_)
        {
            // Casting the char to byte keeps only its low 8 bits, so this overload matches
            // characters below 256 by their code value.
            return GetPatternPosition(0, new[] { (byte)ch_ });
        }

        /// <summary>
        /// Get the position of a pattern that's passed in from the packet data with a specific start index
        /// </summary>
        public int GetPatternPosition(int start_, byte[] pattern_)
        {
            //Check we can look-ahead correctly
            if (start_ < 0 || start_ > (m_size - pattern_.Length) || pattern_.Length == 0 || m_size < pattern_.Length)
            {
                // Returns -1 for a negative start, an empty pattern, or a start too close to the
                // end for the pattern to fit. For example, with Length 5 and a 3-byte pattern,
                // start 3 fails.
                return -1;
            }

            // The last candidate is m_size minus the pattern length, so the look-ahead never reads
            // past the used bytes.
            for (int q = start_; q < (m_size - pattern_.Length + 1); q++)
            {
                if (m_bytes[q] != pattern_[0])
                    continue;

                var start = q;
                int i = 0;

                //Check the tag
                int count = 0;
                // q advances while bytes match and is then restored to start, so the outer loop
                // resumes at the next position. On "ABABC" with "ABC", position 0 matches 2 bytes
                // and fails, position 1 fails on the first byte, and position 2 matches all 3, so
                // the result is 2.
                while ((i < pattern_.Length) && (m_bytes[q] == pattern_[i]))
                {
                    q++; //Trac the progress through A
                    i++; //Trac the progress through pattern_
                    count++;
                }

                if (count == pattern_.Length)
                    return start;

                q = start;
            }

            return -1;
        }
        #endregion

        #region Stream like members

        /// <summary>
        /// Returns true when the packet buffer read head has reached the end of the stream
        /// </summary>
        public bool AtEndOfStream
        {
            get
            {
                // True once the read head reaches Length; an empty buffer is at its end at once.
                return (m_readPos >= m_size);
            }
        }

        /// <summary>
        /// Get/set the packet buffer read head.
        /// </summary>
        public int ReadPosition
        {
            get
            {
                return m_readPos;
            }
            set
            {
                // Clamped to 0..Length. With Length 10, setting 15 gives 10 and setting -3 gives
                // 0.
                m_readPos = Math.Min(Math.Max(0, value), m_size);
            }
        }

        /// <summary>
        /// Get/set the write head
        /// </summary>
        public int WritePosition
        {
            get
            {
                return m_writePos;
            }
            set
            {
                // Same clamp as ReadPosition, so the write head cannot be set past the data to
                // leave a gap.
                m_writePos = Math.Min(Math.Max(0, value), m_size);
            }
        }

        /// <summary>
        /// Set the read head of the packet buffer at a specified offset
        /// relative to an origin.
        /// </summary>
        public int SeekRead(int offset_, SeekOrigin origin_)
        {
            return Seek(ref m_readPos, offset_, origin_);
        }

        /// <summary>
        /// Set the write head of the packet buffer at a specified offset
        /// relative to an origin.
        /// </summary>
        public int SeekWrite(int offset_, SeekOrigin origin_)
        {
            return Seek(ref m_writePos, offset_, origin_);
        }

        /// <summary>
        /// Both heads share this code through ref, so it updates whichever field was passed and
        /// returns the new value.
        /// </summary>
        private int Seek(ref int pointer_, int offset_, SeekOrigin origin_)
        {
            switch (origin_)
            {
                case SeekOrigin.Begin:
                    // With Begin, offset_ is an absolute index, clamped to 0..Length.
                    pointer_ = Math.Min(Math.Max(offset_, 0), m_size);
                    break;
                case SeekOrigin.Current:
                    // With Current, offset_ moves the head relative to where it is, clamped to
                    // 0..Length. A head at 8 with Length 10 and offset +5 ends at 10.
                    pointer_ = Math.Min(Math.Max(pointer_ + offset_, 0), m_size);
                    break;
                case SeekOrigin.End:
                    pointer_ = Math.Max(0, Math.Min(m_size + offset_, m_size));
                    break;
            }
            return pointer_;
        }

        private void StreamCheck(int bytes)
        {
            // The check runs before any byte is copied, so a failed read leaves the read head
            // unchanged. The limit is Length, not the write head, so reads may pass the write
            // head.
            if ((m_readPos + bytes) > m_size)
                throw new EndOfStreamException();
        }
        #endregion

        #region Stream Read operations

        /// <summary>
        /// Read a char out of the packet buffer
        /// </summary>
        public char ReadChar()
        {
            // The byte is widened straight to a char code 0..255, not decoded through
            // PacketEncoding.
            return (char)ReadByte();
        }

        /// <summary>
        /// Read a unsigned short out of the packet buffer
        /// </summary>
        public ushort ReadUInt16()
        {
            // Reuses the signed reader. The cast keeps the same 16 bits, so the bytes FF FF read
            // as -1 and become 65535.
            return (ushort)ReadInt16();
        }

        /// <summary>
        /// Read a unsigned int out of the packet buffer
        /// </summary>
        public uint ReadUInt32()
        {
            return (uint)ReadInt32();
        }

        /// <summary>
        /// Read a unsigned long out of the packet buffer
        /// </summary>
        public ulong ReadUInt64()
        {
            return (ulong)ReadInt64();
        }

        /// <summary>
        /// Read a packet field type sent via a message packet.
        /// </summary>
        public Guid ReadGuid()
        {
            // Reads 16 bytes in the Guid(byte[]) order, which is the layout Write(Guid) produces
            // through ToByteArray.
            var bytes = ReadBytes(GuidSize);
            var guid = new Guid(bytes);
            return guid;
        }

        /// <summary>
        /// Read a generic length indicator + string
        /// </summary>
        public string ReadStringWithLen()
        {
            // Reads a 4-byte little-endian length prefix, then that many bytes. A zero or negative
            // length returns an empty string after consuming only the prefix. This is the reverse
            // of WriteStringWithLen.
            int len = ReadInt32();

            if (len <= 0)
                return string.Empty;

            return PacketEncoding.GetString(ReadBytes(len));
        }

        /// <summary>
        /// Read a generic length indicator + string
        /// </summary>
        public string ReadStringWithLen(int count_)
        {
            // The caller supplies the byte count; no prefix is read.
            if (count_ <= 0)
                return string.Empty;

            return PacketEncoding.GetString(ReadBytes(count_));
        }

        /// <summary>
        /// Read a byte out of the packet buffer
        /// </summary>
        public byte ReadByte()
        {
            StreamCheck(1);
            // The post-increment returns the byte under the head and then moves the head by one.
            return m_bytes[m_readPos++];
        }

        /// <summary>
        /// Read a byte and skip it out of the packet buffer
        /// </summary>
        public void SkipByte()
        {
            StreamCheck(1);
            m_readPos++;
        }

        /// <summary>
        /// Read a specified amount of bytes out of the packet buffer
        /// </summary>
        public byte[] ReadBytes(int count_)
        {
            StreamCheck(count_);
            var data = new byte[count_];
            Array.Copy(m_bytes, m_readPos, data, 0, count_);
            m_readPos += count_;
            return data;
        }

        /// <summary>
        /// Read a specified amount of bytes out of the packet buffer
        /// </summary>
        public void SkipBytes(int count_)
        {
            StreamCheck(count_);
            m_readPos += count_;
        }

        /// <summary>
        /// Read a maximum of N bytes
        /// </summary>
        public byte[] ReadBytesUpto(int count_)
        {
            // The count is trimmed to the bytes left. At the end of the data it returns an empty
            // array and leaves the head where it is.
            count_ = Math.Min(m_size - m_readPos, count_);
            var data = new byte[count_];
            if (count_ > 0)
            {
                Array.Copy(m_bytes, m_readPos, data, 0, count_);
                m_readPos += count_;
            }
            return data;
        }

        /// <summary>
        /// Read a short out of the packet buffer (2 bytes)
        /// </summary>
        public short ReadInt16()
        {
            StreamCheck(2);
            // Little-endian: the first byte is the low byte, so 34 12 gives 0x1234.
            short value = (short)(m_bytes[m_readPos] | m_bytes[m_readPos + 1] << 8);
            m_readPos += 2;
            return value;
        }

        /// <summary>
        /// Read an int out of the packet buffer (4 bytes)
        /// </summary>
        public int ReadInt32()
        {
            StreamCheck(4);
            // The last shift can set the sign bit, giving a negative int, as a signed read needs.
            // 01 00 00 00 gives 1 and FF FF FF FF gives -1.
            int value = (int)(m_bytes[m_readPos]
                | m_bytes[m_readPos + 1] << 8
                | m_bytes[m_readPos + 2] << 16
                | m_bytes[m_readPos + 3] << 24);
            m_readPos += 4;
            return value;
        }

        /// <summary>
        /// Read a long out of the packet buffer (8 bytes)
        /// </summary>
        public long ReadInt64()
        {
            StreamCheck(8);
            // The halves are built as uint so that the low half's top bit is not sign-extended
            // into the high 32 bits when they are combined. The first four bytes form the low
            // half.
            uint lo = (uint)(m_bytes[m_readPos]
                | m_bytes[m_readPos + 1] << 8
                | m_bytes[m_readPos + 2] << 16
                | m_bytes[m_readPos + 3] << 24);
            uint hi = (uint)(m_bytes[m_readPos + 4]
                | m_bytes[m_readPos + 5] << 8
                | m_bytes[m_readPos + 6] << 16
                | m_bytes[m_readPos + 7] << 24);
            ulong value = ((ulong)hi) << 32 | lo;
            m_readPos += 8;
            return (long)value;
        }

        /// <summary>
        /// Read a float out of the packet buffer (4 bytes)
        /// </summary>
        public unsafe float ReadFloat()
        {
            StreamCheck(4);
            uint lo = (uint)(m_bytes[m_readPos]
                | m_bytes[m_readPos + 1] << 8
                | m_bytes[m_readPos + 2] << 16
                | m_bytes[m_readPos + 3] << 24);
            // The 32 bits are reinterpreted as an IEEE 754 float without numeric conversion, which
            // needs unsafe compilation. 00 00 80 3F reads as 1.0f.
            float value = *((float*)&lo);
            m_readPos += 4;
            return value;
        }

        /// <summary>
        /// Read a double out of the packet buffer (8 bytes)
        /// </summary>
        public unsafe double ReadDouble()
        {
            StreamCheck(8);
            uint lo = (uint)(m_bytes[m_readPos]
                | m_bytes[m_readPos + 1] << 8
                | m_bytes[m_readPos + 2] << 16
                | m_bytes[m_readPos + 3] << 24);
            uint hi = (uint)(m_bytes[m_readPos + 4]
                | m_bytes[m_readPos + 5] << 8
                | m_bytes[m_readPos + 6] << 16
                | m_bytes[m_readPos + 7] << 24);
            ulong value = ((ulong)hi) << 32 | lo;
            // The same reinterpretation for 64 bits: 00 00 00 00 00 00 F0 3F reads as 1.0.
            double dvalue = *((double*)&value);
            m_readPos += 8;
            return dvalue;
        }
        #endregion

        #region Stream Peek operations

        public string PeekString(int count_)
        {
            // Returns an empty string instead of throwing when fewer than count_ bytes remain. The
            // head does not move either way.
            if ((m_readPos + count_) > m_size)
                return string.Empty;

            return PacketEncoding.GetString(PeekBytes(count_));
        }

        /// <summary>
        /// Peek a specified amount of bytes out of the packet buffer
        /// </summary>
        public byte[] PeekBytes(int count_)
        {
            // Same check and copy as ReadBytes, but the read head stays put.
            StreamCheck(count_);
            var data = new byte[count_];
            Array.Copy(m_bytes, m_readPos, data, 0, count_);
            return data;
        }

        /// <summary>
        /// Peek a byte out of the packet buffer
        /// </summary>
        public byte PeekByte()
        {
            StreamCheck(1);
            return m_bytes[m_readPos];
        }

        /// <summary>
        /// Peek a short out of the packet buffer (2 bytes)
        /// </summary>
        public short PeekInt16()
        {
            // Each Peek method decodes exactly like its Read counterpart and differs only in not
            // advancing the head.
            StreamCheck(2);
            short value = (short)(m_bytes[m_readPos] | m_bytes[m_readPos + 1] << 8);
            return value;
        }

        /// <summary>
        /// Peek an int out of the packet buffer (4 bytes)
        /// </summary>
        public int PeekInt32()
        {
            StreamCheck(4);
            int value = (int)(m_bytes[m_readPos]
                | m_bytes[m_readPos + 1] << 8
                | m_bytes[m_readPos + 2] << 16
                | m_bytes[m_readPos + 3] << 24);
            return value;
        }

        /// <summary>
        /// Peek a long out of the packet buffer (8 bytes)
        /// </summary>
        public long PeekInt64()
        {
            StreamCheck(8);
            uint lo = (uint)(m_bytes[m_readPos]
                | m_bytes[m_readPos + 1] << 8
                | m_bytes[m_readPos + 2] << 16
                | m_bytes[m_readPos + 3] << 24);
            uint hi = (uint)(m_bytes[m_readPos + 4]
                | m_bytes[m_readPos + 5] << 8
                | m_bytes[m_readPos + 6] << 16
                | m_bytes[m_readPos + 7] << 24);
            ulong value = ((ulong)hi) << 32 | lo;
            return (long)value;
        }

        /// <summary>
        /// Peek a float out of the packet buffer (4 bytes)
        /// </summary>
        public unsafe float PeekFloat()
        {
            StreamCheck(4);
            uint lo = (uint)(m_bytes[m_readPos]
                | m_bytes[m_readPos + 1] << 8
                | m_bytes[m_readPos + 2] << 16
                | m_bytes[m_readPos + 3] << 24);
            float value = *((float*)&lo);
            return value;
        }

        /// <summary>
        /// Peek a double out of the packet buffer (8 bytes)
        /// </summary>
        public unsafe double PeekDouble()
        {
            StreamCheck(8);
            uint lo = (uint)(m_bytes[m_readPos]
                | m_bytes[m_readPos + 1] << 8
                | m_bytes[m_readPos + 2] << 16
                | m_bytes[m_readPos + 3] << 24);
            uint hi = (uint)(m_bytes[m_readPos + 4]
                | m_bytes[m_readPos + 5] << 8
                | m_bytes[m_readPos + 6] << 16
                | m_bytes[m_readPos + 7] << 24);
            ulong value = ((ulong)hi) << 32 | lo;
            double dvalue = *((double*)&value);
            return dvalue;
        }
        #endregion

        #region Stream Write operations

        /// <summary>
        /// Write data into the packet buffer
        /// </summary>
        public PacketBuffer Write(byte[] data_)
        {
            // The whole array is written at the write head.
            return Write(data_, data_.Length);
        }

        /// <summary>
        /// Write a bool into the packet buffer
        /// </summary>
        public PacketBuffer Write(bool value_)
        {
            // True is written as 1 and false as 0, in one byte.
            return Write((byte)(value_ ? 1 : 0));
        }

        /// <summary>
        /// Write a char into the packet buffer
        /// </summary>
        public PacketBuffer Write(char value_)
        {
            // Only the low 8 bits are kept, matching ReadChar, so a char above 255 loses its high
            // bits.
            return Write((byte)value_);
        }

        /// <summary>
        /// Write an unsigned short into the packet buffer
        /// </summary>
        public PacketBuffer Write(ushort value_)
        {
            // The cast keeps the bit pattern, so 65535 is written as FF FF.
            return Write((short)value_);
        }

        /// <summary>
        /// Write an unsigned int into the packet buffer
        /// </summary>
        public PacketBuffer Write(uint value_)
        {
            return Write((int)value_);
        }

        /// <summary>
        /// Write an unsigned long into the packet buffer
        /// </summary>
        public PacketBuffer Write(ulong value_)
        {
            return Write((long)value_);
        }

        /// <summary>
        /// Write a packet field type into the packet buffer
        /// </summary>
        public PacketBuffer Write(Guid value_)
        {
            // ToByteArray yields GuidSize bytes, all of which are written.
            return Write(value_.ToByteArray(), GuidSize);
        }

        /// <summary>
        /// Write a packet field type into the packet buffer
        /// </summary>
        public PacketBuffer Write(kvMessageType value_)
        {
            // The enum value is cast to byte and written as a single byte.
            return Write((byte)value_);
        }

        /// <summary>
        /// Write a packet field type into the packet buffer
        /// </summary>
        public PacketBuffer Write(kvKey value_)
        {
            return Write((byte)value_);
        }

        /// <summary>
        /// Write a packet field type into the packet buffer
        /// </summary>
        public PacketBuffer Write(kvDataType value_)
        {
            return Write((byte)value_);
        }

        /// <summary>
        /// Write an ascii control code into the packet buffer
        /// </summary>
        public PacketBuffer Write(eAstmControlChar value_)
        {
            return Write((byte)value_);
        }

        /// <summary>
        /// Write data into the packet buffer
        /// </summary>
        public PacketBuffer WriteString(string value_)
        {
            // A null or empty string writes nothing. No length prefix is written, so the reader
            // must know the byte count, as ReadStringWithLen(int) or PeekString require.
            if (string.IsNullOrEmpty(value_))
                return this;

            Write(PacketEncoding.GetBytes(value_));
            return this;
        }

        /// <summary>
        /// Write null terminated data into the packet buffer
        /// </summary>
        public PacketBuffer WriteStringWithLen(string value_)
        {
            // Null is treated as empty and written as a zero prefix. "AB" becomes 02 00 00 00 41
            // 42.
            if (value_ == null) value_ = string.Empty;
            var data = PacketEncoding.GetBytes(value_);
            Write(data.Length);
            Write(data);
            return this;
        }

        public PacketBuffer WriteBlobWithLen(PacketBuffer value_)
        {
            // The prefix is the other buffer's Length, followed by that many bytes from index 0 of
            // its raw array; its read and write heads play no part.
            Write(value_.Length);
            return Write(value_.RawUnsafeBuffer, value_.Length);
        }

        public PacketBuffer WriteBlobWithLen(byte[] value_)
        {
            Write(value_.Length);
            return Write(value_, value_.Length);
        }

        /// <summary>
        /// Write data into the packet buffer
        /// </summary>
        public PacketBuffer Write(PacketBuffer value_, int index_, int length_)
        {
            // Reads straight from the other buffer's raw array, so index_ and length_ are checked
            // against its Capacity, not its Length.
            return Write(value_.RawUnsafeBuffer, index_, length_);
        }

        /// <summary>
        /// Write data into the packet buffer
        /// </summary>
        public PacketBuffer Write(byte[] data_, int index_, int length_)
        {
            if (data_ == null || index_ < 0 || (index_ + length_) > data_.Length)
                throw new ArgumentOutOfRangeException();

            // Writing before the end overwrites existing bytes, and Length grows only by the part
            // that reaches past the old end. With Length 10 and the write head at 8, a 4-byte
            // write makes Length 12.
            EnsureCapacity(m_writePos + length_);
            Array.Copy(data_, index_, m_bytes, m_writePos, length_);
            m_writePos += length_;
            m_size = Math.Max(m_size, m_writePos);
            return this;
        }

        /// <summary>
        /// Write data into the packet buffer
        /// </summary>
        public PacketBuffer Write(byte[] data_, int length_)
        {
            return Write(data_, 0, length_);
        }

        /// <summary>
        /// Write a byte into the packet buffer
        /// </summary>
        public PacketBuffer Write(byte value_)
        {
            // A single byte follows the same capacity, overwrite and Length rule as the array
            // writer.
            EnsureCapacity(m_writePos + 1);
            m_bytes[m_writePos] = (byte)value_;
            m_writePos++;
            m_size = Math.Max(m_size, m_writePos);
            return this;
        }

        /// <summary>
        /// Write a short into the packet buffer
        /// </summary>
        public PacketBuffer Write(short value_)
        {
            // The low byte goes first, matching ReadInt16.
            EnsureCapacity(m_writePos + 2);
            m_bytes[m_writePos] = (byte)value_;
            m_bytes[m_writePos + 1] = (byte)(value_ >> 8);
            m_writePos += 2;
            m_size = Math.Max(m_size, m_writePos);
            return this;
        }

        /// <summary>
        /// Write an int into the packet buffer
        /// </summary>
        public PacketBuffer Write(int value_)
        {
            // Little-endian order, so 0x01020304 is stored as 04 03 02 01.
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
        /// Write a long into the packet buffer
        /// </summary>
        public PacketBuffer Write(long value_)
        {
            EnsureCapacity(m_writePos + 8);
            m_bytes[m_writePos + 0] = (byte)value_;
            m_bytes[m_writePos + 1] = (byte)(value_ >> 8);
            m_bytes[m_writePos + 2] = (byte)(value_ >> 16);
            m_bytes[m_writePos + 3] = (byte)(value_ >> 24);
            m_bytes[m_writePos + 4] = (byte)(value_ >> 32);
            m_bytes[m_writePos + 5] = (byte)(value_ >> 40);
            m_bytes[m_writePos + 6] = (byte)(value_ >> 48);
            m_bytes[m_writePos + 7] = (byte)(value_ >> 56);
            m_writePos += 8;
            m_size = Math.Max(m_size, m_writePos);
            return this;
        }

        /// <summary>
        /// Write a float into the packet buffer (4 bytes)
        /// </summary>
        public unsafe PacketBuffer Write(float value)
        {
            EnsureCapacity(m_writePos + 4);
            // The float's raw bits are read as a uint and stored low byte first; ReadFloat
            // reverses this.
            uint ivalue = *(uint*)&value;
            m_bytes[m_writePos + 0] = (byte)ivalue;
            m_bytes[m_writePos + 1] = (byte)(ivalue >> 8);
            m_bytes[m_writePos + 2] = (byte)(ivalue >> 16);
            m_bytes[m_writePos + 3] = (byte)(ivalue >> 24);
            m_writePos += 4;
            m_size = Math.Max(m_size, m_writePos);
            return this;
        }

        /// <summary>
        /// Write a double into the packet buffer (8 bytes)
        /// </summary>
        public unsafe PacketBuffer Write(double value)
        {
            EnsureCapacity(m_writePos + 8);
            // The double's raw 64 bits are stored low byte first; ReadDouble reverses this.
            ulong ivalue = *(ulong*)&value;
            m_bytes[m_writePos + 0] = (byte)ivalue;
            m_bytes[m_writePos + 1] = (byte)(ivalue >> 8);
            m_bytes[m_writePos + 2] = (byte)(ivalue >> 16);
            m_bytes[m_writePos + 3] = (byte)(ivalue >> 24);
            m_bytes[m_writePos + 4] = (byte)(ivalue >> 32);
            m_bytes[m_writePos + 5] = (byte)(ivalue >> 40);
            m_bytes[m_writePos + 6] = (byte)(ivalue >> 48);
            m_bytes[m_writePos + 7] = (byte)(ivalue >> 56);
            m_writePos += 8;
            m_size = Math.Max(m_size, m_writePos);
            return this;
        }

        #endregion

        #region Object overrides

        /// <summary>
        /// A ToString() override debug helper
        /// </summary>
        public override string ToString()
        {
            // The whole used range is decoded through PacketEncoding, regardless of the read head,
            // so binary bytes show as code page 437 characters.
            return PacketEncoding.GetString(m_bytes, 0, m_size);
        }

        #endregion
    }
}
