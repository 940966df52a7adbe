/*
 * Bridges routed orders and an ASTM 1381 instrument link in both directions. Orders arriving as
 * routed wire messages are decoded, kept in a disk-backed buffer and, depending on the
 * download_type parameter, queued for the device at once or only when the instrument queries for
 * them. A worker thread sends one queued entry at a time through the ASTM implementation, whose
 * sent or failed callbacks release the in-flight slot and report status. Messages the instrument
 * sends are either queries, answered from the buffer, or results, which are normalized and posted
 * to the data server as wire messages.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Linq;
using prineTia.Framework;

namespace prineTia.Translator.Liaison
{
    #region QuaritoLiaison
    public class QuaritoLiaison : xTranslatorBase, IAstm1381Callback
    {
        #region Constructor
        public QuaritoLiaison(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
            // The routed buffer persists to "<ModuleName>-queue.db" in the configuration database
            // directory, so orders that were not yet confirmed survive a restart.
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db"));
        }
        #endregion
        #region Overrides
        protected override void InitializeTranslator()
        {
            // The buffer must be loaded before the re-queue below, or persisted orders would not
            // be found.
            m_RoutedMsgBuffer.ReadFromDisk();
            m_AstmImpl.Initialize(this);

            // In query-based mode persisted orders stay in the buffer until the instrument asks
            // for them, so they are not pushed onto the device queue here.
            if (m_params["download_type"] != "QueryBased")
            {
                var orders = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName);
                foreach (var order in orders)
                    m_DeviceMsgQue.Add(order);
            }
            // Starts with no message in flight, so the worker thread may send the first queued
            // entry.
            vmMsg.Value = null;

            // The worker thread is created only after the queues are filled and the ASTM
            // implementation has been given this callback.
            m_ThreadToDevice = ThreadProcImpl.CreateThread("AccessOut-" + ModuleName, ToDeviceQueProc);
        }

        protected override void DestroyTranslator()
        {
            try
            {
                // ShutDown is set before stopping the thread; the worker only sends while the
                // state is Connected.
                LinkState = eLinkState.ShutDown;
                if (m_ThreadToDevice != null)
                {
                    m_ThreadToDevice.Stop();
                    // A timeout of -1 waits without limit, so the ASTM implementation is destroyed
                    // only after the worker has exited.
                    m_ThreadToDevice.WaitForExit(-1);
                }
                m_AstmImpl.Destroy();
            }
            finally
            {
                // Runs even if stopping throws, so the link always ends up reported as
                // Disconnected.
                LinkState = eLinkState.Disconnected;
            }
        }

        #endregion
        #region ReceiveMessage, HandleMessage
        public override void ReceiveMessage(xmIMessage xm_)
        {
            // Dynamic dispatch picks the HandleMessage overload that matches the runtime message
            // type; a type with no matching overload makes the call fail at run time.
            dynamic xmDyn = xm_;
            HandleMessage(xmDyn);
        }

        private void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }

        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            var xmResponse = new xmDeviceInfoAvailable(ModuleUid);
            xmResponse.DevInfo = new DeviceInfo
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Translator,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };
            PostToParent(xmResponse);
        }

        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            if (xm_.xwmMessage is xwmOrder)
            {
                var xwm = xm_.xwmMessage as xwmOrder;
                PacketBuffer pb_ = new PacketBuffer(xwm.BinaryBlob, false);

                xAstmStorage astmStorage = new xAstmStorage();
                // An undecodable blob is logged and dropped; nothing is buffered or queued for it.
                if (!astmStorage.Deserialize(pb_, true))
                {
                    m_log.Error("Unable to deserilize ASTM from " + xwm.GetType() + ", " + xwm.MessageUid.ToString());
                    return;
                }

                //Let's determine if this is auto, query based, or manual. We'll do auto and manual first
                var queueEntry = new xAstmQueueEntry { ContainerXwmType = xwm.GetType().AssemblyQualifiedName, MessageUid = xwm.MessageUid, Storage = astmStorage };
                // Auto and Manual persist the entry and queue it for sending now; QueryBased only
                // persists it; UploadOnly drops it; any other value does nothing.
                switch (m_params["download_type"])
                {
                    case "Auto":
                        m_RoutedMsgBuffer.Add(queueEntry);
                        m_DeviceMsgQue.Add(queueEntry);
                        break;
                    case "Manual":
                        m_RoutedMsgBuffer.Add(queueEntry);
                        m_DeviceMsgQue.Add(queueEntry);
                        break;
                    case "QueryBased":
                        m_RoutedMsgBuffer.Add(queueEntry);
                        break;
                    case "UploadOnly":
                        m_log.Debug("Order received for an Upload Only Instrument");
                        break;
                }
            }
        }

        private void ProcessDeviceQue()
        {
            // Peek leaves the entry in the queue; it is removed only by the sent or failed
            // callback, so an entry interrupted by an I/O error is sent again later.
            var current = m_DeviceMsgQue.Peek();
            if (current == null)
            {
                return;
            }
            // Marking the entry in flight keeps the worker thread from sending another entry until
            // a callback clears this slot.
            vmMsg.Value = current;

            if (current.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName)
            {
                // Rewrites the stored order before sending: physicians, patient type and lab id
                // are cleared, the birth date is formatted as yyyyMMdd, each order gets action
                // code "A" and blank specimen type and record type, and the terminator is set to
                // "F".
                foreach (var patient in current.Storage.Header.Patients)
                {
                    patient.f14_Physicians.Clear();
                    patient.FormatDateTime_f08 = "yyyyMMdd";
                    patient.f36x_PatientType = string.Empty;
                    patient.f04_LabId = string.Empty;

                    //Let's iterrate over the orders... The data coming into the Order should have a full ASTM Message and we want to make sure the 
                    //control codes are correct.
                    foreach (var order in patient.Orders)
                    {
                        //The Specimen Descriptor should be blank when we process the order record in the device.
                        order.f16_SpecimenDescriptor.c01_SpecimenType = string.Empty;
                        order.f12_ActionCode = "A";
                        order.f26_RecordType = string.Empty;
                    }

                    current.Storage.Terminator.f03_TerminationCode = "F";
                }
            }

            //Post to the device
            m_AstmImpl.QueMessageToDevice(current.Storage);
        }
        #endregion
        #region IAstm1381Callback
        string IAstm1381Callback.ProvideModuleName()
        {
            return this.ModuleName;
        }
        ILogger IAstm1381Callback.ProvideLogger()
        {
            return m_log;
        }
        void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
        {
            // A null slot means no entry is tracked as in flight, so there is nothing to release
            // or report.
            if (vmMsg.Value != null)
            {
                m_DeviceMsgQue.Remove(vmMsg.Value); //Remove the message from the device queue
                // Guid.Empty marks the empty reply built for an unanswered query; it has no sender
                // to notify and no buffer entry to remove.
                if (vmMsg.Value.MessageUid != Guid.Empty)
                {
                    SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.IsSuccess, "Download Successful", kvErrorCode.NoError);
                    m_RoutedMsgBuffer.Remove(vmMsg.Value);
                }
                vmMsg.Value = null;
            }
        }

        void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
        {
            if (vmMsg.Value != null)
            {
                // On a NAK the entry leaves the device queue but stays in the routed buffer, so it
                // can be sent again on a later query or restart.
                if (vmMsg.Value.MessageUid != Guid.Empty)
                    SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.IsAlarm, "Instrument Nak'ed message", kvErrorCode.NoError);
                m_DeviceMsgQue.Remove(vmMsg.Value); //Remove the message from the device queue
                vmMsg.Value = null;
            }
        }

        void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
        {
            PacketBuffer pb = new PacketBuffer();
            pb = storage_.Serialize(pb);
            // The received storage is serialized only to log its text form.
            m_log.Debug1("Astm Message Received: " + Environment.NewLine + pb.GetRangeCopyAsString(0, pb.Length));

            //Determine if we got a query.
            var query = storage_.Header.Queries.FirstOrDefault();
            // A query record means the instrument is asking for orders; otherwise the message is
            // treated as results.
            if (query != null)
            {
                m_log.Debug("Processing Instrument Query: " + query.f03_StartingRangeId.c02_SpecimenId);
                var bQueOrder = false;
                //This is an instrument pulling down orders... we need to collect those orders
                var orders = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName);
                // Each repeat of the starting range id is a requested specimen id; for example,
                // repeats "S1","S2" queue the matching entry for each id that makeQueue returns.
                for (int nRepeatIx = 0; nRepeatIx < query.f03_StartingRangeId.c01_Repeats.Count; ++nRepeatIx)
                {
                    // ALL is matched regardless of case; it queues the list from makeQueueList and
                    // stops looking at further repeats.
                    if (query.f03_StartingRangeId.c01_Repeats[nRepeatIx].ToUpper() == "ALL")
                    {
                        var queList = xAstmUtil.makeQueueList(m_RoutedMsgBuffer);
                        foreach (var que in queList)
                        {
                            m_DeviceMsgQue.Add(que);
                            bQueOrder = true;
                        }
                        break;
                    }
                    else
                    {
                        var que = xAstmUtil.makeQueue(query.f03_StartingRangeId.c01_Repeats[nRepeatIx], m_RoutedMsgBuffer);
                        if (que != null)
                        {
                            m_DeviceMsgQue.Add(que);
                            bQueOrder = true;
                        }
                    }
                }

                //From here it is assumed these are non-routed messages... the machine just wants the results... eatherway
                //we don't found an order and that only means we don't have orders to queue back.
                if (!bQueOrder)
                {
                    //Create an empty message so that the que proc forwards back an empty list.
                    var storage = new xAstmStorage();
                    //This is a flag to send back an empty list.
                    storage.Terminator.f03_TerminationCode = "I";
                    //We need to create a message to send back
                    var queueEntry = new xAstmQueueEntry { MessageUid = Guid.Empty, ContainerXwmType = typeof(xwmOrder).AssemblyQualifiedName, Storage = storage };
                    // With termination code "I" and Guid.Empty, this entry is sent like any other,
                    // and the sent callback skips the status message and buffer removal.
                    m_DeviceMsgQue.Add(queueEntry);
                }
            }
            else
            {
                //This is a device message... we need to copy it to a routed wire message
                foreach (var pat in storage_.Header.Patients)
                {
                    foreach (var ord in pat.Orders)
                    {
                        // Action codes other than A, C or N become N; for example, "Q" is sent on
                        // as "N", and an existing "C" is kept.
                        if (ord.f12_ActionCode != "A" &&
                            ord.f12_ActionCode != "C" &&
                            ord.f12_ActionCode != "N")
                            ord.f12_ActionCode = "N";

                        // The specimen type component is always sent on blank.
                        var specimenType = string.Empty;
                        ord.f16_SpecimenDescriptor.c01_SpecimenType = specimenType;
                    }

                    foreach (var ord in pat.Orders)
                    {
                        foreach (var results in ord.Results)
                        {
                            // Only the first result value is checked; if it is "N/A", "Cancelled"
                            // or "No Value", all values of that result are cleared so no
                            // placeholder is reported as a result.
                            if (results.f04_ResulValues.Count > 0)
                            {
                                var result = results.f04_ResulValues[0];
                                switch (result)
                                {
                                    case "N/A":
                                    case "Cancelled":
                                    case "No Value":
                                        results.f04_ResulValues.Clear();
                                        break;
                                }
                            }
                        }
                    }
                }

                PacketBuffer pb_ = new PacketBuffer();
                // A new message uid is made for each result message, addressed from the engine to
                // a callback with no specific recipient, and tagged with this module as the source
                // device.
                xwmResults xw = new xwmResults
                {
                    MessageUid = Guid.NewGuid(),
                    SendingEntityUidType = kvKey.Module,
                    SendingEntityUid = ConfigDb.Instance.EngineUid,
                    RecipientEntityUidType = kvKey.Callback,
                    RecipientEntityUid = Guid.Empty,
                    SourceDeviceUid = ModuleUid
                };

                xw.BlobType = kvKey.AstmStorage;
                xw.BinaryBlob = storage_.Serialize(pb_).GetRangeCopy(0, pb_.Length);

                // The serialized ASTM storage is routed to the configured data server.
                PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, xw));
            }
        }
        void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_)
        {
            // Frames go to the resource opened by the connector; m_ResourceUid is Guid.Empty until
            // xmResourceOpen arrives.
            WriteDataToConnector(m_ResourceUid, frameUid_, pb_);
        }
        void IAstm1381Callback.SendToDevice(eAstmControlChar val_)
        {
            WriteDataToConnector(m_ResourceUid, val_);
        }
        #endregion
        #region AstmDevice Messaging
        private void ConnectToResource()
        {
            LinkState = eLinkState.Connecting;
            // The result arrives later as xmResourceOpen or as a transport error handled below.
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }
        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Connected");
            // Becoming Connected lets the worker thread start sending, and the ASTM link is reset
            // to Idle for the new connection.
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.Connected;
            m_AstmImpl.AstmLinkState = eAstmLinkState.Idle;
        }
        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            // Clearing the uid and leaving Connected stops the worker from sending until the link
            // is opened again.
            m_ResourceUid = Guid.Empty;
            LinkState = eLinkState.Disconnected;
        }
        private void HandleMessage(xmDataAvailable xm_)
        {
            m_AstmImpl.HandleNewData(xm_.Data);
        }
        private void HandleMessage(xmError xm_)
        {
            if (xm_ is xmTransportError)
            {
                var xme = xm_ as xmTransportError;
                switch (xme.TransportError)
                {
                    case eTransportError.ResourceOpenFailed:
                        LinkState = eLinkState.Disconnected;
                        m_AstmImpl.AstmLinkState = eAstmLinkState.Defucnct;
                        // A failed open is retried at once by posting another open request.
                        ConnectToResource();
                        break;
                    case eTransportError.IoError:
                        LinkState = eLinkState.Disconnected;
                        m_AstmImpl.AstmLinkState = eAstmLinkState.Defucnct;
                        {
                            if (vmMsg.Value != null)
                            {
                                SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.IsAlarm, "Access II disconnected preventing an upload or order " + xme.Message + " prineTia will attempt to reconnect and send this message", kvErrorCode.NoError);
                            }
                            // The slot is cleared so a new send can start once the link is
                            // Connected again; the entry is still at the front of the device queue
                            // and will be sent again then.
                            vmMsg.Value = null;
                        }
                        break;
                }
            }
            else
            {
                // Errors that are not transport errors are passed up to the parent unchanged.
                PostToParent(xm_);
            }

        }
        #endregion
        #region Process Device Input Queue
        private void ToDeviceQueProc(ManualResetEvent exitEvent_)
        {
            // Polls once a second until the exit event is set; WaitOne returns true when stopping,
            // ending the loop.
            while (!exitEvent_.WaitOne(1000))
            {
                if (LinkState != eLinkState.Connected)
                    continue;
                if (m_DeviceMsgQue.isEmpty)
                    continue;
                // Only one entry is in flight at a time; the next is sent only after a callback or
                // an I/O error clears the slot.
                if (vmMsg.Value == null)
                    ProcessDeviceQue();
            }
        }
        #endregion

        /// <summary>
        /// Entries waiting to be sent to the device, in order; shared by the message handlers, the
        /// callbacks and the worker thread.
        /// </summary>
        SyncList<xAstmQueueEntry> m_DeviceMsgQue = new SyncList<xAstmQueueEntry>();
        /// <summary>
        /// The entry currently being sent, or null when the link is free; shared between the worker
        /// thread and the ASTM callbacks.
        /// </summary>
        VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();

        /// <summary>
        /// Routed orders kept on disk until the device accepts them; query-based mode looks up
        /// orders here.
        /// </summary>
        DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;  //Messages sent to the device
        ThreadProcImpl m_ThreadToDevice;
        xAstm1381Impl m_AstmImpl = new xAstm1381Impl();
        /// <summary>
        /// Guid.Empty whenever no resource is open.
        /// </summary>
        Guid m_ResourceUid = Guid.Empty;
    }
    #endregion
}
