/*
 * Relays tunnel wire messages routed from elsewhere in the system out over a connector resource,
 * one message at a time, and keeps them on disk until each is confirmed as sent. Routed tunnel
 * messages are appended both to a disk-backed buffer and to an in-memory send queue, and a
 * per-message HL7 log entry is written. A background thread checks the queue every five seconds:
 * it opens the resource when the link is idle, and when connected it writes the head of the queue
 * and records it as the one in-flight message. The packet-sent callback removes the confirmed
 * message from both lists, marks its log entry "Sent" and clears the in-flight slot, so the next
 * tick can send the following entry.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using prineTia.Framework;

namespace prineTia.Translator.ClientTunnel
{
    public class QuaritoClientTunnel : xTranslatorBase
    {
        #region Variables
        /// <summary>
        /// Persistent copy of the unsent tunnel messages, stored under the module uid, so pending
        /// messages survive a restart and are reloaded into the send queue at initialization.
        /// </summary>
        private DiskBackedSyncList<xwmTunnel> m_RoutedTunnelBuffer;
        /// <summary>
        /// Disk-backed HL7 log of tunnel messages with their status, "Received" when queued and
        /// "Sent" once confirmed.
        /// </summary>
        private DiskBackedSyncList<HL7LogEntry> m_DBSL;
        private ThreadProcImpl m_ThreadToDevice;
        /// <summary>
        /// Holds the single message written to the connector and not yet confirmed; null means
        /// nothing is in flight. The send thread, the packet-sent callback and the error and close
        /// handlers all read or clear it.
        /// </summary>
        private VarMutex<xwmTunnel> vmTunnelLog = new VarMutex<xwmTunnel>();
        private Guid m_ResourceUid = Guid.Empty;
        /// <summary>
        /// Parse state that accumulates incoming bytes across data-available messages until a full
        /// header can be parsed.
        /// </summary>
        private xWireParseState m_ps = new xWireParseState();
        /// <summary>
        /// In-memory send queue in arrival order; entries are only peeked when sent and are removed
        /// once the send is confirmed.
        /// </summary>
        private SyncList<xwmTunnel> m_ToDeviceQue = new SyncList<xwmTunnel>();
        #endregion
        #region Constructor
        public QuaritoClientTunnel(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
            m_RoutedTunnelBuffer = new DiskBackedSyncList<xwmTunnel>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleUid + ".db"));
            m_DBSL = new DiskBackedSyncList<HL7LogEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-Log.db"));
        }
        #endregion
        #region Properties
        #endregion
        #region Overrides

        protected override void InitializeTranslator()
        {
            LinkState = eLinkState.LS_IDLE;
            vmTunnelLog.Value = null;

            // Restores messages left unsent by a previous run and copies them into the send queue,
            // keeping their stored order, before the send thread starts.
            m_RoutedTunnelBuffer.ReadFromDisk();

            Log.Debug1("Preparing " + m_RoutedTunnelBuffer.Count + " que entries for Tunnel");
            for (int i = 0; i < m_RoutedTunnelBuffer.Count; i++)
                m_ToDeviceQue.Add(m_RoutedTunnelBuffer[i]);

            // The handler is attached before the thread starts, so a confirmation cannot arrive
            // for a send that has no handler.
            OnPacketSent += onPacketSent;

            m_ThreadToDevice = ThreadProcImpl.CreateThread(ToDeviceQueProc);
        }
        protected override void DestroyTranslator()
        {
            try
            {
                // Setting LS_TERM first makes the send loop skip sending on any remaining tick;
                // the wait of -1 blocks until the thread has exited.
                LinkState = eLinkState.LS_TERM;
                m_ThreadToDevice.Stop();
                m_ThreadToDevice.WaitForExit(-1);
            }
            finally
            {
                LinkState = eLinkState.LS_IDLE;
            }
        }
        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The cast to dynamic picks the HandleMessage overload by the runtime type of the
            // message, not by its declared type.
            HandleMessage((dynamic)xm_);
        }
        #endregion
        #region Internal Message Handling

        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable m = new xmDeviceInfoAvailable(this.ModuleUid);

            m.DevInfo = new DeviceInfo
            {
                DeviceUid = this.ModuleUid,
                DeviceType = kvDeviceType.kv_SERVER,
                DeviceName = this.ModuleName,
                DeviceDesc = m_module.description
            };

            PostToParent(m);
        }
        private void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }
        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Resource open: {0}", xm_.ResourceUid);
            // The stored resource uid is the target the send thread writes to; it is reset to
            // Guid.Empty when the resource closes.
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.LS_CONNECTED;
        }
        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Resource closed: {0}", xm_.ResourceUid);
            m_ResourceUid = System.Guid.Empty;
            // Dropping the in-flight marker on close lets the unconfirmed message, still at the
            // head of the queue, be sent again after reconnection.
            vmTunnelLog.Value = null;
            LinkState = eLinkState.LS_IDLE;
        }
        private void HandleMessage(xmError xm_)
        {
            if (xm_ is xmTransportError)
            {
                xmTransportError mm = xm_ as xmTransportError;
                // Only a reset reconnects immediately. LS_IDLE after an I/O error lets the send
                // thread reconnect on its next tick, while LS_ERROR after termination is skipped
                // by the send loop.
                switch (mm.TransportError)
                {
                    case eTransportError.Timeout:
                        break;
                    case eTransportError.IoError:
                        vmTunnelLog.Value = null;
                        m_log.Error("IoError: " + LinkState);
                        LinkState = eLinkState.LS_IDLE;
                        break;
                    case eTransportError.InvalidSocket:
                        break;
                    case eTransportError.ConnectionReset:
                        LinkState = eLinkState.LS_IDLE;
                        ConnectToResource();
                        break;
                    case eTransportError.ConnectionTerminated:
                        vmTunnelLog.Value = null;
                        m_log.Error("IoError: " + LinkState);
                        LinkState = eLinkState.LS_ERROR;
                        break;
                    default:
                        break;
                }
            }
            else
                PostToParent(xm_);
        }
        private void HandleMessage(xmDataAvailable xm_)
        {
            m_ps.AppendData(xm_.Data);

            // Returns while the header is incomplete; the bytes remain in the parse state and are
            // joined with the next data chunk.
            if (!m_ps.TryParseHeader())
                return;

            xWireMessageBase cm = xWireMessageBase.Deserialize(m_ps);

            if (cm == null)
            {
                m_log.Warning("Wire message '" + m_ps.MessageType + "' is not mapped in xPluginBase::m_msgTypeMap.");
                return;
            }

            HandleWireMessage((dynamic)cm);
        }
        #endregion
        #region Wire Message Handling

        private void HandleWireMessage(xwmStatus xwm_)
        {
            if(xwm_.StatusCode == kvStatusCode.kv_SERVER_WANTTUNNEL)
                Log.Debug("Tunnel Status Message Received");

        }
        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            // CAST To-Device Messages
            if (xm_.xwmMessage is xwmTunnel)
            {
                xwmTunnel xmTunnel = xm_.xwmMessage as xwmTunnel;
                m_log.Debug4("Que'ing xwmTunnel wire Message, uid=:" + xmTunnel.MessageUid);
                // The message goes to the disk buffer as well as to the queue, so it is still
                // pending on disk if the process stops before the send is confirmed.
                m_RoutedTunnelBuffer.Add(xmTunnel);
                m_ToDeviceQue.Add(xmTunnel);

                m_log.Debug4("Creating HL7StringStorage");
                HL7StringStorage storage = new HL7StringStorage();

                // The blob is decoded into HL7 storage only to build the log entry; the message
                // that is queued keeps the original blob.
                PacketBuffer pb = new PacketBuffer(xmTunnel.BinaryBlob, false);
                m_log.Debug4("Deserializing Blob");
                storage.Deserialize(pb);

                m_log.Debug4("Creating HL7LogEntry, uid" + xmTunnel.MessageUid);
                HL7LogEntry rle = new HL7LogEntry
                {
                    ContainerXwmType = typeof(HL7LogEntry).AssemblyQualifiedName,
                    MessageUid = xmTunnel.MessageUid,
                    Timestamp = DateTime.Now,
                    Storage = storage
                };

                m_log.Debug4("Writing entry to Log");
                updateDBSL(rle, "Received");
            }
        }
        #endregion
        #region Private Methods

        private void ConnectToResource()
        {
            LinkState = eLinkState.LS_CONNECTING;
            m_Connector.Post(new xmOpenResource(this.ModuleUid));
        }

        private void onPacketSent(System.Guid packetUid)
        {
            // Only a confirmation that matches the in-flight uid removes entries. For example,
            // with A and B queued, A is sent; a confirmation for A removes it from both lists, and
            // the next tick peeks and sends B.
            if (vmTunnelLog.Value != null && vmTunnelLog.Value.MessageUid == packetUid)
            {
                List<xwmTunnel> toDeviceEntry = m_ToDeviceQue.Find(le => le.MessageUid == packetUid);
                
                if (toDeviceEntry.Count > 0)
                    m_ToDeviceQue.Remove(toDeviceEntry[0]);

                List<xwmTunnel> tunnelEntry = m_RoutedTunnelBuffer.Find(le => le.MessageUid == packetUid);

                if (tunnelEntry.Count > 0)
                    m_RoutedTunnelBuffer.Remove(tunnelEntry[0]);

                // update status in log
                m_DBSL.ReadFromDisk(vmTunnelLog.Value.MessageUid);
                HL7LogEntry rle = m_DBSL.Next();
                rle.Storage.Status = "Sent";
                m_DBSL.WriteToDiskOnly(rle);
            }

            // The marker is cleared even if the uid does not match, so the queue head becomes
            // eligible to be sent again.
            vmTunnelLog.Value = null;
        }
        private void updateDBSL(HL7LogEntry entry_, string status_)
        {
            // The log is trimmed using the message_log_limit parameter, which defaults to 50,
            // before the new entry is written.
            m_DBSL.RemoveOldest(m_params.ParamInt("message_log_limit", "50"));
            entry_.Storage.Status = status_;

            m_DBSL.WriteToDiskOnly(entry_);
        }
        private void ToDeviceQueProc(ManualResetEvent exitEvent_)
        {
            while (true)
            {
                // Wait 5000ms for exit event, or timeout.
                if (exitEvent_.WaitOne(5000))
                    break;

                // Nothing is done on an empty queue, so the resource is opened only while messages
                // are waiting.
                if (m_ToDeviceQue.isEmpty)
                    continue;

                switch (LinkState)
                {
                    // Only LS_IDLE starts a connection. The other states wait for the next tick,
                    // and an unrecognized state falls through to the send step.
                    case eLinkState.LS_IDLE:
                        ConnectToResource();
                        continue;
                    case eLinkState.LS_CONNECTING:
                        continue;
                    case eLinkState.LS_DISCONNECTING:
                        continue;
                    case eLinkState.LS_CONNECTED:
                        break;
                    case eLinkState.LS_ERROR:
                        continue;
                    case eLinkState.LS_TERM:
                        continue;
                    default:
                        break;
                }

                if (vmTunnelLog.Value == null)
                {
                    m_log.Debug4("Sending Tunnel Data out");
                    // Peek leaves the entry in the queue; it is removed only by the packet-sent
                    // callback after a matching confirmation.
                    xwmTunnel entry = m_ToDeviceQue.Peek();

                    vmTunnelLog.Value = entry;
                    WriteDataToConnector(m_ResourceUid, entry);
                }
            }
        }
        #endregion
    }
}
