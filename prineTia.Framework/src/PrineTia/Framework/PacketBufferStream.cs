/*
 * Wraps a PacketBuffer as a seekable Stream so Stream-based code can read and write it. Read takes
 * bytes from the buffer's read head and Write puts them at its write head, each moving only its
 * own head. Position and Seek put both heads at the same index. Length mirrors the buffer's
 * Length, and SetLength is not supported.
 */
using System;
using System.IO;

namespace prineTia.Framework
{
    public class PacketBufferStream : Stream
    {
        #region Public constructors

        /// <summary>
        /// Public constructor
        /// </summary>
        public PacketBufferStream()
        {
            // Starts with a capacity of 4096 and a Length of 0.
            m_pb = new PacketBuffer(4096);
        }

        /// <summary>
        /// Public constructor
        /// </summary>
        public PacketBufferStream(PacketBuffer attchedPacketBuffer_)
        {
            // The given buffer is used directly, so anything written through the stream is visible
            // to the caller's buffer.
            m_pb = attchedPacketBuffer_;
        }
        #endregion

        #region Private Data members

        private PacketBuffer m_pb;
        #endregion

        #region Public members

        /// <summary>
        /// Get PacketBuffer associated with this stream
        /// </summary>
        public PacketBuffer WrappedPacketBuffer
        {
            get
            {
                return m_pb;
            }
        }
        #endregion

        #region Stream members

        public override bool CanRead
        {
            get
            {
                // Always readable; Read returns 0 once no unread bytes remain.
                return true;
            }
        }

        public override bool CanSeek
        {
            get
            {
                return true;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return true;
            }
        }

        public override long Length
        {
            get
            {
                return m_pb.Length;
            }
        }

        public override long Position
        {
            get
            {
                // Position reports the read head. The setter moves both heads, and PacketBuffer
                // clamps each to 0..Length.
                return m_pb.ReadPosition;
            }
            set
            {
                m_pb.ReadPosition = (int)value;
                m_pb.WritePosition = (int)value;
            }
        }

        /// <summary>
        /// Nothing to flush, because every write goes straight into the buffer.
        /// </summary>
        public override void Flush()
        {
        }

        public override int Read(byte[] buffer_, int offset_, int count_)
        {
            // Checks only that the destination has room for offset_ + count_ bytes.
            if ((offset_ + count_) > buffer_.Length)
                throw new Exception("Not enough space in destination buffer");

            // Copies up to count_ bytes and returns how many were read. At the end of the data it
            // returns 0, which Stream readers treat as the end of the stream.
            var data = m_pb.ReadBytesUpto(count_);
            if (data.Length > 0)
                System.Array.Copy(data, 0, buffer_, offset_, data.Length);
            return data.Length;
        }

        public override void Write(byte[] buffer_, int offset_, int count_)
        {
            // Writes at the write head, growing the buffer and overwriting any bytes already
            // there.
            m_pb.Write(buffer_, offset_, count_);
        }

        public override long Seek(long offset_, System.IO.SeekOrigin origin_)
        {
            switch (origin_)
            {
                case SeekOrigin.Begin:
                    {
                        // Begin requires 0 <= offset <= Length, otherwise it throws
                        // IndexOutOfRangeException.
                        if ((offset_ >= 0) && (offset_ <= m_pb.Length))
                        {
                            m_pb.ReadPosition = (int)offset_;
                            m_pb.WritePosition = (int)offset_;
                        }
                        else
                        {
                            throw new IndexOutOfRangeException("offset_");
                        }
                        break;
                    }
                case SeekOrigin.Current:
                case SeekOrigin.End:
                    {
                        // Current is computed from the read head and End from Length; both use the
                        // same bound as Begin.
                        var indexToBe = (origin_ == SeekOrigin.End ? (int)m_pb.Length : m_pb.ReadPosition) + (int)offset_;
                        if ((indexToBe >= 0) && (indexToBe <= m_pb.Length))
                        {
                            m_pb.ReadPosition = indexToBe;
                            m_pb.WritePosition = indexToBe;
                        }
                        else
                        {
                            throw new IndexOutOfRangeException("offset_");
                        }
                        break;
                    }
            }
            return m_pb.ReadPosition;
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
