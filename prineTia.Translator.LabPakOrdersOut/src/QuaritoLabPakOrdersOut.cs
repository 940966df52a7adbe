/*
 * Passes HL7 messages routed to this module on to a host over a connector resource, sending them
 * one at a time, and keeps a disk log of each message's status. Each routed message is put both in
 * a disk-backed queue file and in an in-memory send queue, and InitializeTranslator reloads the
 * queue file into the send queue. A worker thread connects when the link is closed and writes the
 * head of the send queue whenever no packet is outstanding. The outstanding MessageUid is held in
 * vmGuid, which the worker thread and the message handlers share. A matching packet-sent notice
 * removes that message from both queues and logs it as Sent. Data arriving from the host is framed
 * in Buffer and split into lines that are only logged.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using prineTia.Framework;

namespace prineTia.Translator.LabPakOrdersOut
{
	/// <summary>
	/// This is the main class which encapsulates the translator.
	/// </summary>
	public class QuaritoLabPakOrdersOut : xTranslatorBase
	{
		/// <summary>
		/// Tracks how far inbound data has been framed: Idle waits for the start byte, Receiving
		/// has seen it but not the end pattern, and Complete means lines now holds a whole frame.
		/// </summary>
		public enum eDataState
		{
			None,
			Idle,
			Receiving,
			Complete,
		}

		private ThreadProcImpl m_ThreadToDevice;
		private PacketBuffer Buffer = new PacketBuffer();
		private List<string> lines = new List<string>();
		private eDataState m_DataState = eDataState.Idle;
		/// <summary>
		/// Holds the MessageUid of the packet last written to the connector, or Guid.Empty when
		/// none is outstanding; the worker sends only while it is empty, so at most one message is
		/// in flight.
		/// </summary>
		private VarMutex<Guid> vmGuid = new VarMutex<Guid>();
		private PacketBuffer m_pb = new PacketBuffer();
		private Guid m_ResourceUid = Guid.Empty;
		/// <summary>
		/// The status log on disk: entries are written to it as Received, Sending and Sent, and it
		/// is trimmed only when a new message arrives.
		/// </summary>
		private DiskBackedSyncList<HL7LogEntry> m_DBSL;

		private SyncList<HL7LogEntry> m_ToDeviceMsgQue = new SyncList<HL7LogEntry>();
		/// <summary>
		/// Holds the same entries as m_ToDeviceMsgQue, kept on disk so that pending messages
		/// survive a restart; an entry leaves both lists only on its packet-sent notice.
		/// </summary>
		private DiskBackedSyncList<HL7LogEntry> m_RoutedMsgBuffer;

		public QuaritoLabPakOrdersOut(xModule module_, xParamDictionary params_, IPluginActivator activator_)
			   : base(module_, params_, activator_)
		{
			// Both files sit in the configured database directory and are named after the module,
			// so modules with different names keep separate files.
			m_DBSL = new DiskBackedSyncList<HL7LogEntry>(this.m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, this.ModuleName + "-Log.db"));
			m_RoutedMsgBuffer = new DiskBackedSyncList<HL7LogEntry>(this.m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, this.ModuleName + "-queue.db"));
		}

		/// <summary>
		/// Custom initialization of our translator
		/// </summary>
		protected override void InitializeTranslator()
		{
			vmGuid.Value = Guid.Empty;
			m_RoutedMsgBuffer.ReadFromDisk();
			// Only entries whose ContainerXwmType is HL7LogEntry's assembly-qualified name are
			// requeued; HandleMessage(xmRoutedPacketBuffer) stamps that value on every entry it
			// stores.
			var queueItems = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(HL7LogEntry).AssemblyQualifiedName);
			Log.Debug1("Preparing " + queueItems.Count + " que entries for Host Results");
			foreach (var str in queueItems)
			{
				m_ToDeviceMsgQue.Add(str);
			}
			OnPacketSent += onPacketSent;
			m_ThreadToDevice = ThreadProcImpl.CreateThread("LabPakOutFrameQue-" + this.ModuleName, ToDeviceQueProc);
		}

        /// <summary>
        /// Custom destruction of our translator
        /// </summary>
        protected override void DestroyTranslator()
		{
			try
			{
				LinkState = eLinkState.ClosingConnection;
			}
			finally
			{
				LinkState = eLinkState.Closed;
			}
		}

		private void getFrame()
		{
			lock (Buffer.SyncRoot)
			{
				// In Idle, any bytes before the first start byte are discarded; for example, if
				// the start byte is at index 2, the two bytes before it are removed.
				if (m_DataState == eDataState.Idle)
				{
					int spos = Buffer.GetPatternPosition(0x0B);
					if (spos < 0) return;
					if (spos > 0) Buffer.RemoveRange(0, spos);

					changeDataState(eDataState.Receiving);

					byte[] endFrame = { 0x1C, 0x0D };
					int epos = Buffer.GetPatternPosition(0, endFrame);
					// With no end pattern yet, the state stays Receiving and the next data arrival
					// searches again.
					if (epos < 0) return;

					createList();
					// Removes the frame through its two-byte end pattern and leaves any later
					// bytes for the next call; each call takes at most one frame.
					Buffer.RemoveRange(0, epos + 2);
					changeDataState(eDataState.Complete);

				}
				else if (m_DataState == eDataState.Receiving)
				{
					byte[] endFrame = { 0x1C, 0x0D };
					int epos = Buffer.GetPatternPosition(0, endFrame);
					if (epos < 0) return;

					createList();
					Buffer.RemoveRange(0, epos + 2);
					changeDataState(eDataState.Complete);
				}
			}
		}

		/// <summary>
		/// create the lines
		/// </summary>
		private void createList()
		{
			int epos = Buffer.GetPatternPosition(0, new byte[] { 0x1C, 0x0D });
			// Skips the start byte at index 1 and copies the epos-1 bytes before the end pattern;
			// for start byte, "MSH", CR, end pattern, epos is 5 and "MSH\r" splits to one kept
			// line, since lines under 3 characters are dropped.
			string[] messageArry = Buffer.GetRangeCopyAsString(1, epos - 1).Split('\r');
			lines.Clear();
			foreach (string line in messageArry)
			{
				string newLine = line.Replace("\n", "");
				if (newLine.Length >= 3)
				{
					lines.Add(newLine);
				}
			}
		}

		public void changeDataState(eDataState state)
		{
			m_DataState = state;
			m_log.Debug1("m_DataState = " + state.ToString());
		}

		private void ConnectToResource()
		{
			LinkState = eLinkState.WaitingForResourceOpen;
			m_Connector.Post(new xmOpenResource(this.ModuleUid));
		}

		private void DisconnectFromResource()
		{
			LinkState = eLinkState.ClosingConnection;
			m_Connector.Post(new xmCloseResource(this.ModuleUid, m_ResourceUid));
		}

		/// <summary>
		/// Only the outstanding message is dequeued and marked Sent, but every notice clears
		/// vmGuid, which lets the worker send the next head.
		/// </summary>
		private void onPacketSent(Guid packetUid)
		{
			if (vmGuid.Value == packetUid)
			{
				var removefromdbsl = m_ToDeviceMsgQue.Find(le => le.MessageUid == packetUid);
				if (removefromdbsl.Count > 0)
				{
					m_ToDeviceMsgQue.Remove(removefromdbsl[0]);
					removefromdbsl[0].Storage.Status = "Sent";
					m_DBSL.WriteToDiskOnly(removefromdbsl[0]);
				}
				var removefromrmb = m_RoutedMsgBuffer.Find(le => le.MessageUid == packetUid);
				if (removefromrmb.Count > 0)
				{
					m_RoutedMsgBuffer.Remove(removefromrmb[0]);
				}
			}
			vmGuid.Value = Guid.Empty;
		}

		private void HandleMessage(xmResourceOpen xm_)
		{
			m_log.Info("Resource open: {0}", xm_.ResourceUid);
			m_ResourceUid = xm_.ResourceUid;
			LinkState = eLinkState.Open;
		}

		private void HandleMessage(xmResourceClosed xm_)
		{
			m_log.Info("Resource closed: {0}", xm_.ResourceUid);
			// The head message stays queued, so with vmGuid cleared it is written again after a
			// reconnect.
			vmGuid.Value = Guid.Empty;
			LinkState = eLinkState.Closed;
			m_ResourceUid = Guid.Empty;
		}

		private void HandleMessage(xmDataAvailable xm_)
		{
			lock (Buffer.SyncRoot)
			{
				Buffer.Write(xm_.Data, 0, xm_.Data.Length);
				getFrame();
				if (m_DataState == eDataState.Complete)
				{
					changeDataState(eDataState.Idle);
					m_log.Debug("Received Message From Host:");
					foreach (var str in lines)
					{
						m_log.Debug(str + "\n");
					}
				}
			}
		}

		private void HandleMessage(xmError xm_)
		{
			if (xm_ is xmTransportError)
			{
				xmTransportError xm = xm_ as xmTransportError;
				m_log.Error("Transport Error.  Resource GUID: " + xm.ResourceUid);
				// Both listed errors drop the outstanding uid and mark the link Closed, so the
				// worker reconnects; other transport errors are only logged.
				switch (xm.TransportError)
				{
					case eTransportError.ResourceNotAvailable:
						vmGuid.Value = Guid.Empty;
						LinkState = eLinkState.Closed;
						break;

					case eTransportError.ResourceClosedUnexpectedly:
						vmGuid.Value = Guid.Empty;
						LinkState = eLinkState.Closed;
						break;
				}
			}
			else
			{
				this.PostToParent(xm_);
			}
		}

		private void sendToDevice()
		{

		}

		public override void ReceiveMessage(xmIMessage xm_)
		{
			// The dynamic cast picks the HandleMessage overload that matches the runtime message
			// type.
			HandleMessage((dynamic)xm_);
		}

		private void HandleMessage(xmRun xm_)
		{
			ConnectToResource();
		}

		private void HandleMessage(xmDeviceInfoReq xm_)
		{
			var res = new xmDeviceInfoAvailable(this.ModuleUid);
			res.DevInfo = new DeviceInfo()
			{
				DeviceUid = this.ModuleUid,
				DeviceType = kvDeviceType.Translator,
				DeviceName = this.ModuleName,
				DeviceDesc = m_module.description
			};
			PostToParent(res);
		}

		private void HandleMessage(xmRoutedWireMessage xm_)
		{
		}

		private void HandleMessage(xmRoutedPacketBuffer xm_)
		{
            HL7StringStorage storage = new HL7StringStorage();
			storage.Deserialize(xm_.xmBuffer);
			var entry = new HL7LogEntry()
			{
				MessageUid = storage.MessageUid,
				Timestamp = DateTime.MinValue,
				ContainerXwmType = typeof(HL7LogEntry).AssemblyQualifiedName,
				Storage = storage
			};
			m_RoutedMsgBuffer.Add(entry);
			m_ToDeviceMsgQue.Add(entry);
			updateDBSL(entry, "Received");
		}

		private void updateDBSL(HL7LogEntry entry_, string status_)
		{
			// Trims the log to message_log_limit entries, 50 by default, before writing the new
			// status.
			m_DBSL.RemoveOldest(m_params.ParamInt("message_log_limit", "50"));
			entry_.Storage.Status = status_;
			m_DBSL.WriteToDiskOnly(entry_);
		}
		

		/// <summary>
		/// Each pass waits 5 seconds, and setting exitEvent_ ends the loop. With the queue
		/// non-empty, a Closed link triggers a connect and a retry on the next pass, and states
		/// ordered after Closed up to ClosingConnection wait. Other states fall through to the send
		/// step.
		/// </summary>
		private void ToDeviceQueProc(ManualResetEvent exitEvent_)
		{
			while (true)
			{
				if (exitEvent_.WaitOne(5000))
				{
					break;
				}
				if (!m_ToDeviceMsgQue.isEmpty)
				{
					if (LinkState != eLinkState.Open)
					{
						switch (LinkState)
						{
							case eLinkState.Closed:
								{
									ConnectToResource();
									continue;
								}
							default:
								{
									if (LinkState > eLinkState.Closed && LinkState <= eLinkState.ClosingConnection)
									{
										continue;
									}
									break;
								}
						}
					}
					if (vmGuid.Value == Guid.Empty)
					{
						// Peek rather than remove: the head stays queued as Sending until
						// onPacketSent confirms it.
						var frhead = m_ToDeviceMsgQue.Peek();
						vmGuid.Value = frhead.MessageUid;
						frhead.Storage.Status = "Sending";
						m_DBSL.WriteToDiskOnly(frhead);
						var buff = new PacketBuffer();
						frhead.Storage.SerializeToWireFormat(buff);
						m_log.Debug("Writing data to Host");
						WriteDataToConnector(m_ResourceUid, frhead.MessageUid, buff);
					}
				}
			}
		}
	}
}
