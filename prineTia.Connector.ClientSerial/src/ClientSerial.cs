/*
 * Drives one serial port for a single owner callback. Connect opens the port and starts a read
 * loop. AsyncWrite sends bytes directly or through a queue of chunks no larger than 1024 bytes,
 * and Disconnect waits for that queue to drain before closing. Writes are serialized by m_SyncRoot
 * and the m_fWritePending flag, so at most one BeginWrite is outstanding, and each completion in
 * EndAsyncWrite starts the next queued chunk. Failures are reported through OnSerialError, and
 * port failures also cause a notified disconnect.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Collections.Generic;
using prineTia.Framework;
using prineTia.Framework.Connector;

namespace prineTia.Connector.ClientSerial
{
	public interface IClientSerial
	{
		bool Connected { get; }
		bool DtrEnable { get; }
		bool RtsEnable { get; set; }

		void Connect(ClientSerialParams serialParams);
		void Disconnect(bool fNotifyParent);
		
		void AsyncWrite(Guid packetUid, string data);
		void AsyncWrite(Guid packetUid, PacketBuffer data);
		void AsyncWrite(Guid packetUid, PacketBuffer data, int length);
		void AsyncWrite(Guid packetUid, byte[] data);
		void AsyncWrite(Guid packetUid, byte[] data, int length);

		void AsyncRead();
	}

	public class ClientSerial : IClientSerial, IProvideLoggerContext
	{
		#region private members

		private const int MaxWriteChunkSize = 1024;

		private object m_SyncRoot = new object();

		private ILogger m_log = null;
		private IClientSerialCallback m_cb = null;

		private SerialPort m_port = null;
		private Stream m_stream = null;
		/// <summary>
		/// Stays set for the whole of Disconnect. While it is true, Connect and AsyncWrite return
		/// at once, and a completing read exits without touching the stream.
		/// </summary>
		private volatile bool m_fDisconnecting = false;
		/// <summary>
		/// True from the moment a write starts until EndAsyncWrite finds the queue empty. It
		/// guarantees that only one write is in flight.
		/// </summary>
		private bool m_fWritePending = false;
		private byte[] m_ReadBuf = null;

		/// <summary>
		/// Holds chunks that wait for the in-flight write to finish. Every chunk carries the
		/// identifier of the packet it was cut from.
		/// </summary>
		private Queue<Packet> m_WriteQue = new Queue<Packet>();


		#endregion

		public void Connect(ClientSerialParams serialParams_)
		{
			if (m_fDisconnecting) return;

			// Now open the port
			try
			{
				m_port = new SerialPort(serialParams_.PortName, serialParams_.BaudRate,
					serialParams_.Parity, serialParams_.DataBits, serialParams_.StopBits);
				m_port.DtrEnable = true;
				m_port.Handshake = serialParams_.Handshake;
				System.Threading.Thread.Sleep(500);
				m_port.Open();
				m_stream = m_port.BaseStream;
			}
			catch (Exception e)
			{
				m_cb.OnSerialError(eTransportError.teConnectionUnavailable, e.Message);
				return;
			}

			// If the owner's connected handler throws, the exception is reported and the read loop
			// is never started.
			try { m_cb.OnSerialConnected(serialParams_); }
			catch (Exception e)
			{
				m_cb.OnSerialError(eTransportError.teCallbackException,
					"Exception from OnSerialConnected() callback: " + e.Message + "\n");
				return;
			}

			AsyncRead();
		}

		public void Disconnect(bool fNotifyParent_)
		{
			if (m_port == null) return;
			if (m_fDisconnecting) return;
			m_fDisconnecting = true;
			// Polls every 10 ms until EndAsyncWrite has drained the queue and cleared the pending
			// flag, so queued chunks are written before the port closes.
			while (m_WriteQue.Count > 0 || m_fWritePending)
				Thread.Sleep(10);
			DisposeSerial();

			try
			{ 
				if (fNotifyParent_) m_cb.OnSerialClosed(); 
			} catch (Exception e)
			{
				m_cb.OnSerialError(eTransportError.teCallbackException,
					"Exception from OnSerialClosed() callback: " + e.Message + "\n");
			}

			m_fDisconnecting = false;
		}

		private void DisposeSerial()
		{
			if (m_port == null) return;

			try
			{
				m_port.Close();
			}
			catch { }

			m_port = null;
			m_stream = null;
		}

		public ClientSerial(IClientSerialCallback cb_) : this(cb_, null) { }

		public ClientSerial(IClientSerialCallback cb_, ILogger log_)
		{
			// A null callback is rejected here, so the rest of the class calls m_cb without null
			// checks.
			m_cb = cb_ ?? throw new Exception("Callback object is null");
			m_log = log_ ?? new Logger(this);
		}

		public bool Connected => m_port?.IsOpen ?? false;
        public bool DtrEnable => m_port?.DtrEnable ?? false;

        public bool RtsEnable
        { 
			get => m_port?.RtsEnable ?? false;
			set
			{
				if (m_port != null)
					m_port.RtsEnable = value;
			}
		}

        #region IProvideLoggerContext

        string IProvideLoggerContext.CallerName => "serial-" + GetHashCode().ToString("X");
		string IProvideLoggerContext.LogDirectory => "ClientSerial";
		LL IProvideLoggerContext.MaxLogLevel => LL.Debug3;

		#endregion

        #region Write/Read

        public void AsyncWrite(Guid packetUid_, string data_)
		{
			if (m_fDisconnecting) return;
			if (m_stream == null)
				m_cb.OnSerialError(eTransportError.teConnectionUnavailable, 
					"Serial Stream unavailable.");
			else
			{
				byte[] buf = PacketEncoding.GetBytes(data_);
				AsyncWrite(packetUid_, buf, buf.Length);
			}
		}

		public void AsyncWrite(Guid packetUid_, PacketBuffer data_) { AsyncWrite(packetUid_, data_.RawUnsafeBuffer, data_.Length); }

		public void AsyncWrite(Guid packetUid_, PacketBuffer data_, int length_) { AsyncWrite(packetUid_, data_.RawUnsafeBuffer, length_); }

		public void AsyncWrite(Guid packetUid_, byte[] data_) { AsyncWrite(packetUid_, data_, data_.Length); }

		public void AsyncWrite(Guid packetUid_, byte[] data_, int length_)
		{
			if (m_fDisconnecting) return;
			if (m_stream == null)
				m_cb.OnSerialError(eTransportError.teConnectionUnavailable, 
					"Serial Stream unavailable.");
			else
			{
				lock (m_SyncRoot)
				{
					// Queues the packet when another write is in flight, so it waits behind
					// earlier chunks, or when it exceeds the chunk size. For example, 2500 bytes
					// with nothing pending become chunks of 1024, 1024 and 452, and
					// EndAsyncWrite(null) starts the first.
					if (m_fWritePending || (length_ > MaxWriteChunkSize))
					{
						// Write pending or size to be written is larger than Maximum Write Chunk Size
						PartitionAndEnque(packetUid_, data_, length_, MaxWriteChunkSize);
						if (!m_fWritePending)
						{
                            // This is first time to call BeginWrite
							m_fWritePending = true;
							EndAsyncWrite(null);
						}
						return;
					}

					m_fWritePending = true; // Since BeginWrite will be called (so needs to set Write Pending flag)

					try
					{
						m_log.BinaryDump("Writing bytes: " + data_.Length, data_, length_);
						// The packet identifier travels as the async state, so the completion
						// knows which packet finished.
						m_stream.BeginWrite(data_, 0, length_, new AsyncCallback(EndAsyncWrite), packetUid_);
					} catch (Exception e)
					{
						m_fWritePending = false;
						m_WriteQue.Clear();
						m_cb.OnSerialError(eTransportError.teConnectionUnavailable, 
							"ClientSerial::Write(). Exception: " + e.Message);
						Disconnect(true);
					}
				}
			}
		}

		private void EndAsyncWrite(IAsyncResult ar)
		{
			lock (m_SyncRoot)
			{
				try
				{
					if (ar != null)
						m_stream.EndWrite(ar);
					if (m_WriteQue.Count > 0)
					{
						Packet p = m_WriteQue.Dequeue();
						// A finished chunk is confirmed only when the next queued chunk belongs to
						// a different packet, so a packet split into three chunks is reported
						// once, after its last chunk.
						if (ar != null && p.uid != (Guid) ar.AsyncState)
							m_cb.OnPacketSent((Guid) ar.AsyncState);
						m_log.BinaryDump("Writing bytes (dequeued): " + p.data.Length, p.data, p.data.Length);
						m_stream.BeginWrite(p.data, 0, p.data.Length, new AsyncCallback(EndAsyncWrite), p.uid);
					}
					else
					{
						m_fWritePending = false;
						// With the queue empty, the write just completed was the last, so its
						// packet is confirmed and new writes may go straight to BeginWrite again.
						m_cb.OnPacketSent((Guid) ar.AsyncState);
					}
				}
				catch (Exception e)
				{
					m_fWritePending = false;
					m_WriteQue.Clear();
					m_cb.OnSerialError(eTransportError.teConnectionUnavailable, 
						"ClientSerial::Write(). Exception: " + e.Message);
					Disconnect(true);
				}
			}
		}

		public void AsyncRead()
		{
			if (m_stream == null)
				m_cb.OnSerialError(eTransportError.teConnectionUnavailable, 
					"Serial Stream unavailable.");
			else
			{
				// The buffer is allocated once and reused. Data handed to OnDataReceived is
				// overwritten by the next read, which starts only after the callback returns.
				if (m_ReadBuf == null)
					m_ReadBuf = new byte[MaxWriteChunkSize];
				// Mono's serial stream serializes BeginRead with BeginWrite, so a pending BeginRead
				// would hold every write until data arrives: the read runs as a delegate instead.
				Func<int> read = () => m_stream.Read(m_ReadBuf, 0, m_ReadBuf.Length);
				read.BeginInvoke(new AsyncCallback(EndAsyncRead), read);
			}
		}

		private void EndAsyncRead(IAsyncResult ar_)
		{
			try
			{
				if (m_fDisconnecting) return;
				int len = ((Func<int>)ar_.AsyncState).EndInvoke(ar_);
				// Zero bytes read is treated as the end of the stream: pending writes are dropped
				// and the port is closed with notification.
				if (len == 0)
				{
					lock (m_SyncRoot)
					{
						m_fWritePending = false;
						m_WriteQue.Clear();
					}
					Disconnect(true);
					return;
				}

				try
				{
					m_log.BinaryDump("Received bytes: " + len, m_ReadBuf, len);
					m_cb.OnDataReceived(m_ReadBuf, len);
				}
				catch (Exception e)
				{
					m_cb.OnSerialError(eTransportError.teCallbackException,
						"Exception from OnDataReceived() callback: " + e.Message + "\n");
				}

				// Re-arms the read only while the port is open, which ends the loop after a
				// disconnect.
				if (Connected) AsyncRead();
			}
			catch (ObjectDisposedException)
			{
				// A disposed stream ends the read loop quietly: write state is cleared, but no
				// error is reported and no disconnect starts.
				lock (m_SyncRoot)
				{
					m_fWritePending = false;
					m_WriteQue.Clear();
				}
			}
			catch (Exception ex_)
			{
				lock (m_SyncRoot)
				{
					m_fWritePending = false;
					m_WriteQue.Clear();
				}
				m_cb.OnSerialError(eTransportError.teConnectionUnavailable, ex_.Message);
				Disconnect(true);
			}
		}

		private void PartitionAndEnque(Guid packetUid_, byte[] data_, int length_, int maxSize_)
		{
			if (length_ <= maxSize_)
			{
				// A packet that fits in one chunk is queued as it is when its length covers the
				// whole array; otherwise only its first length_ bytes are extracted.
				if (data_.Length == length_)
					m_WriteQue.Enqueue(new Packet
					{
						uid = packetUid_,
						data = data_
					});
				else
					m_WriteQue.Enqueue(new Packet
					{
						uid = packetUid_,
						data = data_.Extract(0, length_)
					});
			}
			else
			{
				// Full chunks are copied first, then the remainder. For 2500 bytes and a limit of
				// 1024, len is 2 and rem is 452.
				int len = length_ / maxSize_;
				int rem = length_ % maxSize_;

				for (int i = 0; i < len; i++)
				{
					byte[] newBuf = new byte[maxSize_];
					Array.Copy(data_, i * maxSize_, newBuf, 0, maxSize_);
					m_WriteQue.Enqueue(new Packet
					{
						uid = packetUid_,
						data = newBuf
					});
				}

				byte[] lastBuf = new byte[rem];
				Array.Copy(data_, len * maxSize_, lastBuf, 0, rem);
				m_WriteQue.Enqueue(new Packet
				{
					uid = packetUid_,
					data = lastBuf
				});
			}
		}

		#endregion
	}
}
