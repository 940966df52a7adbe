/*
 * Connects local modules to a remote data server through a connector resource and a single
 * outbound queue kept on disk. A worker thread drives the handshake from LinkState. In
 * eLdtChannelOpened it sends a login, then waits in Ready for an xwmStatus. On success it sends
 * the filtered device list, moves to eLdtChannelOrderActive, starts the heartbeat timer and from
 * then on drains the queue. Routed messages from local modules are stamped with the remote
 * server's uid and queued. Incoming bytes are parsed into wire messages and posted to the parent
 * only while orders are active. LinkState is read and written by message handlers, the worker
 * thread and the timer callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using prineTia.Framework;

namespace prineTia.Translator.DataServer
{
    public class QuaritoDataServer : xTranslatorBase
    {
        public override void ReceiveMessage(xmIMessage xm_)
        {
            // eLdtChannelClosed is set when the translator is being destroyed. From then on every
            // incoming message is dropped, until the final state eLdtUninit is set.
            if (LinkState == eLinkState.eLdtChannelClosed)
                return;

            HandleMessage((dynamic)xm_);
        }

        private void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }

        /// <summary>
        /// fWantDeviceList asks for the device list as well. m_DeviceList, which the handshake
        /// sends to the remote server, is filled only when xmDeviceListAvailable arrives.
        /// </summary>
        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable xm = new xmDeviceInfoAvailable(ModuleUid)
            {
                fWantDeviceList = true,
                DevInfo = new DeviceInfo()
                {
                    DeviceUid = ModuleUid,
                    DeviceType = kvDeviceType.eDataServer,
                    DeviceName = ModuleName,
                    DeviceDesc = m_module.description
                }
            };
            PostToParent(xm);
        }

        private void HandleMessage(xmDeviceListAvailable xm_)
        {
            // The list is replaced, not merged. The Authenticated step of ThreadProc filters
            // whatever list is held at that moment and needs it to be non-null.
            m_DeviceList = xm_.Devices;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("Received xmDeviceInfoAvailable from prineTia:\nDevices:");
            foreach(DeviceInfo dev in m_DeviceList)
            {
                sb.Append(string.Format("\t{0}, {1}, {2}\n", dev.DeviceName, dev.DeviceType, dev.DeviceUid));
            }
            m_log.Info(sb.ToString());
        }

        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            // The recipient is set before the filter check, so even a message that is then dropped
            // has been changed. Until a login succeeds the remote uid is Guid.Empty.
            xm_.xwmMessage.RecipientEntityUid = m_RemoteDataServerUid;

            // A message whose source device is in this module's filter list is not forwarded.
            // Anything else is queued in any link state and waits until orders are active.
            if (m_ModuleFilter.Any((xModuleFilter mf) => { return mf.module_uid == xm_.xwmMessage.SourceDeviceUid; }))
                return;

            m_OutMsgQue.Add(xm_.xwmMessage);
        }

        /// <summary>
        /// Volatile because the timer thread sets it and the worker thread clears it. It keeps at
        /// most one heartbeat in the queue at a time.
        /// </summary>
        private volatile bool m_fHeartbeatPending = false;
        private System.Threading.Timer m_tmrHearbeat;
        private Guid m_RemoteDataServerUid = Guid.Empty;
        private List<DeviceInfo> m_DeviceList;

        private Guid m_ResourceUid = Guid.Empty;
        private List<xModuleFilter> m_ModuleFilter;

        private xWireParseState m_ps = new xWireParseState();
        /// <summary>
        /// Backed by a file, so messages still queued when the module stops are loaded again by
        /// ReadFromDisk at startup.
        /// </summary>
        private DiskBackedSyncList<xWireMessageBase> m_OutMsgQue;
        private ThreadProcImpl m_OutMsgThread;

        public QuaritoDataServer(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
        {
            // The queue file is "<ModuleName>-queue.db" in the configured database directory, so
            // each data server module has its own queue.
            m_OutMsgQue = new(m_log, System.IO.Path.Combine(ConfigDb.Instance.DatabaseDir, this.ModuleName + "-queue.db"));
        }

        protected override void InitializeTranslator()
        {
            var db = ConfigDb.Instance;
            m_ModuleFilter = db.ReadModuleFilters(this.ModuleName);
            // The filter list is only logged here; it is applied when routed messages arrive and
            // when the device list is sent.
            if(m_ModuleFilter.Count > 0)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder(4096);
                sb.Append(this.ModuleName + " will not expose the following modules: ");
                foreach (xModuleFilter mf in m_ModuleFilter)
                {
                    sb.Append(string.Format("\n\t{0}, {1}", mf.module_name, mf.module_uid));
                }
                m_log.Info(sb.ToString() + "\n");
            }

            m_OutMsgThread = ThreadProcImpl.CreateThread(this.ModuleName + "-OutMsgQue", new Action<System.Threading.ManualResetEvent>(ThreadProc));
            // A Timer built with only a callback has an infinite due time and period, so it never
            // fires until the Authenticated step calls Change.
            m_tmrHearbeat = new System.Threading.Timer((object code) =>
                {
                    // While an earlier heartbeat still waits in the queue, no new one is added, so
                    // a slow link does not fill up with heartbeats.
                    if (m_fHeartbeatPending)
                        return;

                    xwmHeartbeat xhb = new()
                    {
                        SendingEntityUidType = kvKey.eModule,
                        SendingEntityUid = ConfigDb.Instance.EngineUid
                    };
                    // The pending flag is set only when a heartbeat is actually queued. In any
                    // other state the tick does nothing, and the flag stays clear for the next
                    // tick.
                    if(this.LinkState == eLinkState.eLdtChannelOrderActive)
                    {
                        m_fHeartbeatPending = true;
                        m_OutMsgQue.Add (xhb);
                    }
                });

            // Saved messages are loaded last, after the worker thread and timer objects exist.
            m_OutMsgQue.ReadFromDisk();
        }

        protected override void DestroyTranslator()
        {
            try
            {
                // Setting eLdtChannelClosed first makes ReceiveMessage drop messages and ends the
                // worker loop on its next 100 ms check.
                LinkState = eLinkState.eLdtChannelClosed;
                m_OutMsgThread.Stop();
                if (m_tmrHearbeat != null)
                {
                    // The timer is stopped and disposed before waiting for the worker, so no
                    // heartbeat is queued during shutdown.
                    m_tmrHearbeat.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                    m_tmrHearbeat.Dispose();
                    m_tmrHearbeat = null;
                }
                m_OutMsgThread.WaitForExit();
            }
            finally
            {
                // The finally block always leaves the module in eLdtUninit, even if stopping the
                // thread throws.
                LinkState = eLinkState.eLdtUninit;
            }
        }

        private void ConnectToResource()
        {
            LinkState = eLinkState.eLdtChannelConnecting;
            m_Connector.Post(new xmOpenResource(this.ModuleUid));
        }

        private void ThreadProc(System.Threading.ManualResetEvent exitEvent_)
        {
            while (true)
            {
                // Each pass waits up to 100 ms, so in order-active state at most one queued
                // message is written per pass, about ten per second.
                if (exitEvent_.WaitOne(100) || LinkState == eLinkState.eLdtChannelClosed)
                    break;
                switch (this.LinkState)
                {
                    case eLinkState.eLdtChannelOpened:
                        {
                            xwmLogin login = new()
                            {
                                MessageUid = Guid.NewGuid(),
                                SendingEntityUidType = kvKey.eModule,
                                SendingEntityUid = ConfigDb.Instance.EngineUid,
                                SendingEntityName = ConfigDb.Instance.EngineName,

                                HeartbeatInterval = ConfigDb.Instance.HeartbeatInterval,
                                FacilityUid = ConfigDb.Instance.Facility
                            };
                            m_log.Debug4(string.Format("Writing packet: {0} {1}", login.GetType().ToString(), login.MessageUid));
                            // The state moves to Ready before the login is written, so the status
                            // reply is handled in Ready and the next pass does not send the login
                            // again.
                            this.LinkState = eLinkState.eLdtChannelReady;
                            WriteDataToConnector(m_ResourceUid, login);
                        }
                        continue;
                    case eLinkState.eLdtChannelAuthenticated:
                        {
                            xwmDeviceInfo xdi = new xwmDeviceInfo()
                            {
                                MessageUid = Guid.NewGuid(),
                                SendingEntityUidType = kvKey.eModule,
                                SendingEntityUid = ConfigDb.Instance.EngineUid,
                                RecipientEntityUidType = kvKey.eDevice,
                                RecipientEntityUid = m_RemoteDataServerUid,
                                
                                Devices = m_DeviceList.Where((DeviceInfo dev) => 
                                    { 
                                        // Devices named in the module filter are left out. With
                                        // three known devices and one of them filtered, two are
                                        // reported.
                                        return m_ModuleFilter.FirstOrDefault((xModuleFilter mf) => { return mf.module_uid == dev.DeviceUid; }) == null; 
                                    }).ToList()
                            };
                            m_log.Debug4(string.Format("Writing packet: {0} {1}", xdi.GetType().ToString(), xdi.MessageUid));
                            WriteDataToConnector(m_ResourceUid, xdi);
                            this.LinkState = eLinkState.eLdtChannelOrderActive;
                            m_log.Debug3("Starting heartbeat timer: {0}s", ConfigDb.Instance.HeartbeatInterval);
                            if (m_tmrHearbeat != null)
                                m_tmrHearbeat.Change(ConfigDb.Instance.HeartbeatInterval * 1000, ConfigDb.Instance.HeartbeatInterval * 1000);
                        }
                        continue;
                    case eLinkState.eLdtChannelOrderActive:
                        break;
                    default:
                        continue;
                }

                // A null result means the queue had nothing to send on this pass.
                xWireMessageBase xm = m_OutMsgQue.Next();
                if (xm != null)
                {
                    if (xm is xwmHeartbeat)
                        m_fHeartbeatPending = false;

                    m_log.Debug4(string.Format("Writing packet: {0} {1}", xm.GetType().ToString(), xm.MessageUid));
                    WriteDataToConnector(m_ResourceUid, xm);
                }
            }
        }

        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Posting xwmLogin");
            m_ResourceUid = xm_.ResourceUid;
            // A fresh parse state keeps partial bytes from an earlier connection out of the new
            // one. The login itself is sent by the worker thread.
            m_ps = new xWireParseState();
            LinkState = eLinkState.eLdtChannelOpened;
        }

        private void HandleMessage(xmResourceClosed xm_)
        {
            switch (LinkState)
            {
                // eLdtChannelClosing is set only after a failed login status. The link goes to
                // eLdtUninit and no reconnect is tried.
                case eLinkState.eLdtChannelClosing:
                    LinkState = eLinkState.eLdtUninit;
                    m_log.Warning("DataServer refused login.");
                    break;
                case eLinkState.eLdtChannelClosed:
                    LinkState = eLinkState.eLdtUninit;
                    return;
                default:
                    m_log.Debug4("Disconnection from resource unexpected.");
                    // An unexpected close reconnects, unless a connect is already in progress, to
                    // avoid a second open request.
                    if (LinkState != eLinkState.eLdtChannelConnecting)
                    {
                        m_log.Debug4("Reconnecting.");
                        LinkState = eLinkState.eLdtUninit;
                        ConnectToResource();
                    }
                    break;
            }
            m_ResourceUid = Guid.Empty;
        }

        private void HandleMessage(xmError xm_)
        {
            // Only IoError and Timeout trigger a reconnect. Other transport errors, and errors
            // that are not transport errors, are ignored and not passed to the parent.
            if(xm_ is xmTransportError xte)
            {
                switch(xte.TransportError)
                {
                    case eTransportError.eIoError:
                        m_log.Debug("Connector IoError " + xte.Message);
                        m_log.Debug("Reconnecting");
                        LinkState = eLinkState.eLdtUninit;
                        ConnectToResource();
                        break;
                    case eTransportError.eTimeout:
                        m_log.Debug("Connector TimeOut " + xte.Message);
                        m_log.Debug("Reconnecting");
                        LinkState = eLinkState.eLdtUninit;
                        ConnectToResource();
                        break;
                }
            }
        }

        private void HandleMessage(xmDataAvailable xm_)
        {
            // Data is appended and every complete message is handled in turn. A partial message
            // stays in m_ps until the next chunk completes it.
            m_ps.AppendData(xm_.Data);
            while (m_ps.TryParseHeader())
            {
                xWireMessageBase xwm = xWireMessageBase.Deserialize(m_ps);
                if (xwm == null)
                {
                    m_log.Warning("Wire message '" + m_ps.MessageType.ToString() + "' is not mapped in xPluginBase::m_msgTypeMap.");
                    continue;
                }

                // Dispatch is on the runtime type. A deserialized type with no HandleWireMessage
                // overload throws at runtime.
                HandleWireMessage((dynamic)xwm);
            }
        }

        #region Wire messages
        private void HandleWireMessage(xwmStatus xwm_)
        {
            // A status is acted on only while a login reply is awaited. Any status in any other
            // state is ignored.
            switch (LinkState)
            {
                case eLinkState.eLdtChannelReady:
                    m_log.Debug4("Deserialized xmStatus : " + xwm_.StatusCode.ToString());

                    if (xwm_.StatusCode != kvStatusCode.eSuccess)
                    {
                        // A failed login closes the resource. The resulting xmResourceClosed then
                        // sees eLdtChannelClosing and does not reconnect.
                        LinkState = eLinkState.eLdtChannelClosing;
                        m_Connector.Post(new xmCloseResource(this.ModuleUid, m_ResourceUid));
                        break;
                    }
                    // The status sender becomes the recipient of the device list and of every
                    // routed message queued from now on.
                    m_RemoteDataServerUid = xwm_.SendingEntityUid;
                    LinkState = eLinkState.eLdtChannelAuthenticated;
                    m_log.Debug4("Posting DeviceInfo");
                    break;
            }
        }

        private void HandleWireMessage(xwmOrder xwm_)
        {
            // Inbound messages are forwarded only once the handshake is complete. In any earlier
            // state they are logged and lost.
            if (LinkState != eLinkState.eLdtChannelOrderActive)
            {
                m_log.Debug3("Received xwmOrder in eLinkState." + LinkState.ToString());
                return;
            }
            // The routed message goes to the recipient named inside the wire message itself.
            PostToParent(new xmRoutedWireMessage(this.ModuleUid, xwm_.RecipientEntityUid, xwm_));
        }

        private void HandleWireMessage(xwmOutboundOrder xwm_)
        {
            if (LinkState != eLinkState.eLdtChannelOrderActive)
            {
                m_log.Debug3("Received xwmOutBountOrder in eLinkState." + LinkState.ToString());
                return;
            }
            PostToParent(new xmRoutedWireMessage(this.ModuleUid, xwm_.RecipientEntityUid, xwm_));
        }

        private void HandleWireMessage(xwmResults xwm_)
        {
            if (LinkState != eLinkState.eLdtChannelOrderActive)
            {
                m_log.Debug3("Received xwmResults in eLinkState." + LinkState.ToString());
                return;
            }
            // Results, billing and ADT messages have their source device replaced with the engine
            // uid. Other inbound types keep the source they arrived with.
            xwm_.SourceDeviceUid = ConfigDb.Instance.EngineUid;
            PostToParent(new xmRoutedWireMessage(this.ModuleUid, xwm_.RecipientEntityUid, xwm_));
        }

        private void HandleWireMessage(xwmBilling xwm_)
        {
            if (LinkState != eLinkState.eLdtChannelOrderActive)
            {
                m_log.Debug3("Received xwmResults in eLinkState." + LinkState.ToString());
                return;
            }
            xwm_.SourceDeviceUid = ConfigDb.Instance.EngineUid;
            PostToParent(new xmRoutedWireMessage(this.ModuleUid, xwm_.RecipientEntityUid, xwm_));
        }

        private void HandleWireMessage(xwmADT xwm_ )
        {
            if (LinkState != eLinkState.eLdtChannelOrderActive)
            {
                m_log.Debug3("Received xwmResults in eLinkState." + LinkState.ToString());
                return;
            }
            xwm_.SourceDeviceUid = ConfigDb.Instance.EngineUid;
            PostToParent(new xmRoutedWireMessage(this.ModuleUid, xwm_.RecipientEntityUid, xwm_));
        }

        private void HandleWireMessage(xwmPrint xwm_)
        {
            if (LinkState != eLinkState.eLdtChannelOrderActive)
            {
                m_log.Debug3("Received xwmResults in eLinkState." + LinkState.ToString());
                return;
            }
            // Print requests are forwarded unchanged, source device included.
            PostToParent(new xmRoutedWireMessage(this.ModuleUid, xwm_.RecipientEntityUid, xwm_));
        }

        private void HandleWireMessage(xwmInfoResponse xwm_)
        {
            if (LinkState != eLinkState.eLdtChannelOrderActive)
            {
                m_log.Debug3("Received xwmInfoResponse in eLinkState." + LinkState.ToString());
                return;
            }
            PostToParent(new xmRoutedWireMessage(this.ModuleUid, xwm_.RecipientEntityUid, xwm_));
        }

        private void HandleWireMessage(xwmInfoRequest xwm_)
        {
            if (LinkState != eLinkState.eLdtChannelOrderActive)
            {
                m_log.Debug3("Received xwmInfoRequest in eLinkState." + LinkState.ToString());
                return;
            }
            PostToParent(new xmRoutedWireMessage(this.ModuleUid, xwm_.RecipientEntityUid, xwm_));
        }

        private void HandleWireMessage(xwmLicense xwm_)
        {
            if (LinkState != eLinkState.eLdtChannelOrderActive)
            {
                m_log.Debug3("Received xwmLicense in eLinkState." + LinkState.ToString());
                return;
            }
            PostToParent(new xmRoutedWireMessage(this.ModuleUid, xwm_.RecipientEntityUid, xwm_));
        }

        private void HandleWireMessage(xwmPortalOrder xwm_)
        {
            if (LinkState != eLinkState.eLdtChannelOrderActive)
            {
                m_log.Debug3("Received xwmPortalOrder in eLinkState." + LinkState.ToString());
                return;
            }
            PostToParent(new xmRoutedWireMessage(this.ModuleUid, xwm_.RecipientEntityUid, xwm_));
        }

        private void HandleWireMessage(xwmPortalResults xwm_)
        {
            if (LinkState != eLinkState.eLdtChannelOrderActive)
            {
                m_log.Debug3("Received xwmPortalResults in eLinkState." + LinkState.ToString());
                return;
            }
            PostToParent(new xmRoutedWireMessage(this.ModuleUid, xwm_.RecipientEntityUid, xwm_));
        }

        private void HandleWireMessage(xwmEmail xwm_)
        {
            if (LinkState != eLinkState.eLdtChannelOrderActive)
            {
                m_log.Debug3("Received xwmEmail in eLinkState." + LinkState.ToString());
                return;
            }
            PostToParent(new xmRoutedWireMessage(this.ModuleUid, xwm_.RecipientEntityUid, xwm_));
        }

        private void HandleWireMessage(xwmFax xwm_)
        {
            if (LinkState != eLinkState.eLdtChannelOrderActive)
            {
                m_log.Debug3("Received xwmResults in eLinkState." + LinkState.ToString());
                return;
            }
            // Fax messages follow the same pattern as the other pass-through types: they are
            // forwarded unchanged, but only in order-active state.
            PostToParent(new xmRoutedWireMessage(this.ModuleUid, xwm_.RecipientEntityUid, xwm_));
        }

        #endregion
    }

}
