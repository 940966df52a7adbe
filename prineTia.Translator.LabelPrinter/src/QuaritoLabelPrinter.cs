/*
 * Drives a label printer connection: routed print messages are stored both in an in-memory queue
 * and a disk-backed list, and a worker thread wakes every five seconds to connect when needed and
 * write one queued job at a time to the resource. vmGuid holds the uid of the job in flight, with
 * Guid.Empty meaning none. The packet-sent callback clears it and drops the job from both stores,
 * while transport errors clear it and leave the job queued for another try. Link state, set by the
 * connect, disconnect and error handlers, decides what the worker does on each tick.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using prineTia.Framework;

namespace prineTia.Translator.LabelPrinter
{
    public class QuaritoLabelPrinter : xTranslatorBase
    {
        /// <summary>
        /// Uid of the job written but not yet confirmed; Guid.Empty lets the worker send the next
        /// one.
        /// </summary>
        VarMutex<Guid> vmGuid = new VarMutex<Guid>();

        ThreadProcImpl m_ThreadToDevice;
        PacketBuffer m_pb = new PacketBuffer();
        /// <summary>
        /// Set when the resource opens and cleared when it closes; every write to the connector
        /// targets this uid.
        /// </summary>
        Guid m_ResourceUid = Guid.Empty;
        SyncList<LabelPrinterQueueEntry> m_ToDeviceMsgQue = new SyncList<LabelPrinterQueueEntry>();
        /// <summary>
        /// Persisted copy of the queue, so unsent jobs survive a restart; entries leave it only
        /// when their send is confirmed.
        /// </summary>
        DiskBackedSyncList<LabelPrinterQueueEntry> m_RoutedMsgBuffer;

        public QuaritoLabelPrinter(
            xModule module_,
            xParamDictionary params_,
            IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
            // The file is named after the module inside the database directory, e.g. module "LP1"
            // gives "LP1-queue.db".
            m_RoutedMsgBuffer = new DiskBackedSyncList<LabelPrinterQueueEntry>
            (
                m_log, 
                System.IO.Path.Combine(ConfigDb.Instance.DatabaseDir, this.ModuleName + "-queue.db")
            );
        }

        protected override void InitializeTranslator()
        {
            vmGuid.Value = Guid.Empty;
            this.m_RoutedMsgBuffer.ReadFromDisk();
            // Every entry added by the routed-message handler carries this type name, so the
            // filter picks up all of them from the file.
            List<LabelPrinterQueueEntry> rmsgs = this.m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(LabelPrinterQueueEntry).AssemblyQualifiedName);
            this.Log.Debug1("Preparing " + rmsgs.Count + " que entries for Host Results");
            foreach (LabelPrinterQueueEntry rmsg in rmsgs)
            {
                this.m_ToDeviceMsgQue.Add(rmsg);
            }
            // The callback is attached before the worker is created, since written entries are
            // only removed from the queues when it runs.
            this.OnPacketSent += onPacketSent;
            m_ThreadToDevice = ThreadProcImpl.CreateThread(ToDeviceQueProc);
        }

        protected override void DestroyTranslator()
        {
            try
            {
                // The link is marked as disconnecting while the worker stops; the finally block
                // sets the disconnected state even if stopping or waiting throws.
                base.LinkState = eLinkState.eDC2_TO_CONN;
                m_ThreadToDevice.Stop();
                m_ThreadToDevice.WaitForExit();
            }
            finally
            {
                base.LinkState = eLinkState.eDC1_FROM_CONN;
            }

            
        }
        #region DeviceConnection
        /// <summary>
        /// Only posts the open request; the link stays in eCR2_TO_CONN, which the worker skips,
        /// until an xmResourceOpen reply arrives.
        /// </summary>
        private void ConnectToResource()
        {
            base.LinkState = eLinkState.eCR2_TO_CONN;
            m_Connector.Post(new xmOpenResource(base.ModuleUid));            
        }

        private void DisconnectFromResource()
        {
            base.LinkState = eLinkState.eDC2_TO_CONN;
            m_Connector.Post(new xmCloseResource(base.ModuleUid, m_ResourceUid));
        }
        
        /// <summary>
        /// Stores the uid for later writes and moves the link to the state in which the worker
        /// sends.
        /// </summary>
        private void HandleMessage(xmResourceOpen xm_)
        {
            base.m_log.Debug4("Resource open: {0}", xm_.ResourceUid);
            m_ResourceUid = xm_.ResourceUid;
            base.LinkState = eLinkState.eCR4_FROM_CONN;
        }

        private void HandleMessage(xmResourceClosed xm_)
        {
            base.m_log.Debug4("Resource closed: {0}", xm_.ResourceUid);
            base.LinkState = eLinkState.eCR1_FROM_CONN;
            this.m_ResourceUid = Guid.Empty;
        }
        #endregion

        /// <summary>
        /// Only a uid matching the in-flight job removes its first match from both stores and
        /// reports success. The marker is reset in every case, so the worker may send the next
        /// entry on its next tick.
        /// </summary>
        private void onPacketSent(Guid packetUid)
        {
            if (vmGuid.Value == packetUid)
            {
                List<LabelPrinterQueueEntry> omsgs = this.m_ToDeviceMsgQue.Find(le => le.MessageUid == packetUid);
                if (omsgs.Count > 0)
                {
                    this.m_ToDeviceMsgQue.Remove(omsgs[0]);
                }

                List<LabelPrinterQueueEntry> rmsgs = this.m_RoutedMsgBuffer.Find(le => le.MessageUid == packetUid);
                if (rmsgs.Count > 0)
                {
                    this.m_RoutedMsgBuffer.Remove(rmsgs[0]);
                }

                base.SendStatusMessage(vmGuid.Value, kvStatusCode.LOG1_STATUS_SUCCESS, "Message Successfully Sent", kvErrorCode.NONE);
            }

            vmGuid.Value = Guid.Empty;
        }


        private void HandleMessage(xmDataAvailable xm_)
        {
        }

        /// <summary>
        /// Transport errors adjust the link state; any other error is passed to the parent.
        /// </summary>
        private void HandleMessage(xmError xm_)
        {
            if (xm_ is xmTransportError)
            {
                 xmTransportError txm = xm_ as xmTransportError;

                switch (txm.TransportError)
                {
                    // Sets the disconnected state and retries the open at once.
                    case eTransportError.eCONNECTION_ESTABLISHMENT_ERROR:
                        base.LinkState = eLinkState.eDC1_FROM_CONN;
                        ConnectToResource();
                        break;
                    // The in-flight job is reported as failed but stays in both stores, and
                    // eDC1_FROM_CONN makes the worker reconnect on its next tick and resend it.
                    case eTransportError.eCONNECTION_RESET:
                        if (vmGuid.Value != Guid.Empty)
                        {
                            base.SendStatusMessage(vmGuid.Value, kvStatusCode.LOG1_STATUS_ERROR,
                                "eClinical disconnected preventing the sending of results " + xm_.Message + " prineTia will attempt to reconnect and send this message",
                                 kvErrorCode.NONE);
                        }
                        vmGuid.Value = Guid.Empty;
                        String err1 = "IoError: " + base.LinkState.ToString();
                        m_log.Error(err1);
                        base.LinkState = eLinkState.eDC1_FROM_CONN;
                        break;
                    // Like a reset, but eIO_FROM_CONN is a state the worker skips, so it does not
                    // start a reconnect from here.
                    case eTransportError.eCONNECTION_CLOSED:
                        if (vmGuid.Value != Guid.Empty)
                        {
                            base.SendStatusMessage(vmGuid.Value, kvStatusCode.LOG1_STATUS_ERROR,
                                "eClinical disconnected preventing the sending of results " + xm_.Message + " prineTia will attempt to reconnect and send this message",
                                kvErrorCode.NONE);
                        }
                        vmGuid.Value = Guid.Empty;
                        String err2 = "IoError: " + base.LinkState.ToString();
                        m_log.Error(err2);
                        base.LinkState = eLinkState.eIO_FROM_CONN;
                        break;

                }
            }
            else
                PostToParent(xm_);
        }

        void sendToDevice()
        {
        }

        private void ToDeviceQueProc(ManualResetEvent exitEvent_)
        {
            while (true)
            {
                // WaitOne returns true once exitEvent_ is signalled, which ends the loop;
                // otherwise it times out after 5000 ms and the queue is checked.
                if (exitEvent_.WaitOne(1000 * 5))
                    break;

                if (!this.m_ToDeviceMsgQue.isEmpty)
                {
                    switch (base.LinkState)
                    {
                        // Each continue restarts the while loop and skips the send for this tick;
                        // only eCR4_FROM_CONN and unlisted states fall through to sending.
                        case eLinkState.eDC1_FROM_CONN:
                            ConnectToResource();
                            continue;
                        case eLinkState.eCR2_TO_CONN:
                        case eLinkState.eCLOSED:
                        case eLinkState.eIO_FROM_CONN:
                        case eLinkState.eDC2_TO_CONN:
                            continue;
                        case eLinkState.eCR4_FROM_CONN:
                        default:
                            {
                                break;
                            }
                    }
                    // Sends one entry at a time: nothing new is written until onPacketSent or an
                    // error handler resets vmGuid.
                    if (this.vmGuid.Value == Guid.Empty)
                    {
                        // Peek leaves the entry in the queue; it is removed only once its send is
                        // confirmed.
                        LabelPrinterQueueEntry lpqe = this.m_ToDeviceMsgQue.Peek();
                        this.vmGuid.Value = lpqe.MessageUid;

                        // The label text is encoded to bytes and written under the entry's uid,
                        // which the packet-sent callback later compares against vmGuid.
                        PacketBuffer pb = new PacketBuffer(PacketEncoding.GetBytes(lpqe.Storage), false);
                        base.WriteDataToConnector(this.m_ResourceUid, lpqe.MessageUid, pb);
                    }
                }
            }
        }

        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The dynamic cast makes the HandleMessage overload be chosen from the runtime type of
            // xm_.
            this.HandleMessage((dynamic)xm_);
        }

        private void HandleMessage(xmRun xm_)
        {
            // Starting the module opens the resource.
            ConnectToResource();
        }

        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable xmda = new xmDeviceInfoAvailable(this.ModuleUid);
            xmda.DevInfo = new DeviceInfo() { DeviceUid = this.ModuleUid, DeviceType = kvDeviceType.LabelPrinter, DeviceName = this.ModuleName, DeviceDesc = m_module.description };
            PostToParent(xmda);
        }

        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            // Only xwmPrint payloads are queued; other routed messages are ignored.
            if (xm_.xwmMessage is xwmPrint)
            {
                xwmPrint prnt = xm_.xwmMessage as xwmPrint;
                // The type name set here is the one InitializeTranslator filters on when
                // reloading, and the entry goes to the disk-backed buffer before the in-memory
                // queue.
                LabelPrinterQueueEntry lpqe = new LabelPrinterQueueEntry()
                {
                    MessageUid = prnt.MessageUid,
                    Timestamp = DateTime.MinValue,
                    ContainerXwmType = typeof(LabelPrinterQueueEntry).AssemblyQualifiedName,
                    Storage = prnt.StringBlob
                };

                this.m_RoutedMsgBuffer.Add(lpqe);
                this.m_ToDeviceMsgQue.Add(lpqe);
            }

        }

    }
}
