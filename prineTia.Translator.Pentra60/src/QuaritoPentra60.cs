/*
 * Bridges an ASTM 1381 instrument link with the framework's message routing. Results from the
 * device are adjusted and posted to the data server as raw ASTM blobs. Control samples get a
 * level-based lab ID, a patient type and a timestamp-prefixed specimen ID before they are sent.
 * Routed orders are deserialized, kept in a disk-backed buffer and, depending on the download_type
 * parameter, queued for the device. A background thread checks once a second and sends one queued
 * entry whenever the link is connected and nothing is in flight. The ASTM callbacks clear vmMsg
 * when a send finishes, which lets the thread pick the next entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using prineTia.Framework;
using System.Threading;
using System.IO;

namespace prineTia.Translator.Pentra60
{
    /// <summary>
    /// Implements IAstm1381Callback because m_AstmImpl is initialized with this instance and calls
    /// back through it for logging, writing bytes to the connector and reporting sent, failed or
    /// received messages.
    /// </summary>
    public class QuaritoPentra60 : xTranslatorBase, IAstm1381Callback
    {
        public QuaritoPentra60(xModule module_, xParamDictionary params_, IPluginActivator activator_) 
            : base(module_, params_, activator_)
        {
            // The buffer file is named after the module and kept in the config database directory,
            // so each translator instance keeps its own persisted order queue.
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log,Path.Combine(ConfigDb.Instance.DatabaseDir, this.ModuleName + "-queue.db"));
        } 

        #region Interface Implementations

        /// <summary>
        /// Runs when the device has accepted the message handed over by ProcessDeviceQue. Entries
        /// with an empty MessageUid skip the status report and the buffer removal. Clearing vmMsg
        /// afterwards is what lets ToDeviceQueProc send the next entry.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
        {       
            // if no msg is in the vmMsg, then we did a heartbeat request
            if (vmMsg.Value != null)
            {
                m_DeviceMsgQue.Remove(vmMsg.Value);
                if (vmMsg.Value.MessageUid != Guid.Empty)
                {
                    // remove routed message
                    SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.OK, "Download Successful");
                    // Only a successful download removes the entry from the persisted buffer, so
                    // unsent orders survive a restart.
                    m_RoutedMsgBuffer.Remove(vmMsg.Value);
                }

                vmMsg.Value = null;
            }
           
        }

        /// <summary>
        /// On failure the entry is reported as E_FAIL and dropped from the in-memory queue. It
        /// stays in m_RoutedMsgBuffer, so InitializeTranslator queues it again on the next start
        /// unless download_type is QueryBased.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
        {
            if (vmMsg.Value != null && vmMsg.Value.MessageUid != Guid.Empty)
            {
                SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.E_FAIL, "Instrument Nak'ed message");
                m_DeviceMsgQue.Remove(vmMsg.Value);
                vmMsg.Value = null;
            }
        }

        /// <summary>
        /// Messages whose header carries a query are only logged here; only query-free messages are
        /// treated as results and forwarded.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
        {
            xAstmQuery query = storage_.Header.Queries.FirstOrDefault();

            PacketBuffer pb = new PacketBuffer();
            pb = storage_.Serialize(pb);
            // The whole received message is serialized back to text so it can be logged at debug
            // level.
            m_log.Debug1("Astm Message Received: " + Environment.NewLine + pb.GetRangeCopyAsString(0,pb.Length));

            // no queries means these are results orders
            if (query == null)
            {
                // For these instruments, we use the specimen ID as a barcode on the instrument.
                // Controls are recognized by the patient name, and we need to handle these slightly 
                // differently
                foreach (xAstmPatient patient in storage_.Header.Patients)
                {
                    bool isControl = false;
                    // check for the generic "CONTROL - 000XX aa" ID
                    if (patient.f06_Patient.c01_LastName.ToUpper().Contains(@"CONTROL"))
                    {
                        isControl = true;
                    }

                    foreach (var order in patient.Orders)
                    {
                        if (isControl)
                        {
                            // For "Controls", we take the last letter of the barcode ID
                            // and use it as the Lab ID.
                            string specimenId = patient.Orders[0].f03_SpecimenIds[0].Trim();
                            // The level is the last character of the trimmed ID, so "LOT4471H"
                            // gives "H".
                            string controlLevel = specimenId.Substring(specimenId.Length - 1, 1);
                            m_log.Debug4(@"QC Sample Lot #: " + specimenId + " Level: " + controlLevel);
                            patient.f04_LabId = controlLevel;
                            // The level maps to a patient type: N gives 11, L gives 10, H gives
                            // 12, and any other letter also gives 11.
                            switch (controlLevel)
                            {
                                // All other controls besides Normal, Low, High
                                // are "NORMAL"
                                case "N":
                                    patient.f36x_PatientType = "11";
                                    break;
                                case "L":
                                    patient.f36x_PatientType = "10";
                                    break;
                                case "H":
                                    patient.f36x_PatientType = "12";
                                    break;
                                default:
                                    patient.f36x_PatientType = "11";
                                    break;
                            }

                            // pad the end to 9 characters, and prefix the first 9
                            // with the current month, day and time (MMddHHmmss)
                            if (specimenId.Length < 9)
                            {
                                specimenId = specimenId.PadRight(9, ' ');
                            }
                            // A ten-digit MMddHHmmss stamp replaces the specimen ID prefix. For
                            // example, "AB12L" is padded to nine characters, cut and trimmed back
                            // to "AB12L", and sent as "0314093015AB12L". A longer ID such as
                            // "LOT123456789" keeps only "LOT123456".
                            order.f03_SpecimenIds[0] = DateTime.Now.ToString("MMddHHmmss") + specimenId.Substring(0, 9).Trim();
                        }

                        // These three fields are set on every order, whether it is a control or
                        // not.
                        order.f16_SpecimenDescriptor.c01_SpecimenType = @"BLD";

                        // The rest of the fields that are not filled appear to fit the 
                        // captive host's requirements without needing any extra attention in patients.
                        // Notably, this also means that this device does not have any awareness
                        // of patients or worklists or patient IDs.
                        order.f23_ResultsReportTimestamp = DateTime.Now;
                        order.f26_RecordType = @"F";
                    }
                }
                // And, forward it along to the captive host

                PacketBuffer out_pb = new PacketBuffer();

                // The edited storage is re-serialized and wrapped as a results message with a
                // fresh UID. It is sent from the engine to all translators, and this module is
                // named as the source device.
                xwmResults results = new xwmResults();
                results.MessageUid = Guid.NewGuid();
                results.SendingEntityUidType = kvKey.UID_MODULE;
                results.SendingEntityUid = ConfigDb.Instance.EngineUid;
                results.RecipientEntityUidType = kvKey.UID_ALL_TRANSLATORS;
                results.RecipientEntityUid = Guid.Empty;
                results.SourceDeviceUid = this.ModuleUid;
                results.BlobType = kvKey.XCD_BLOB_RAW_DATA;
                // Serialize fills out_pb, and then exactly out_pb.Length bytes are copied into the
                // blob.
                results.BinaryBlob = storage_.Serialize(out_pb).GetRangeCopy(0, out_pb.Length);
                // post results to the data server
                PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, results));
            }
        }

        ILogger IAstm1381Callback.ProvideLogger()
        {
            return m_log;
        }

        string IAstm1381Callback.ProvideModuleName()
        {
            return ModuleName;
        }

        void IAstm1381Callback.SendToDevice(eAstmControlChar val_)
        {
            // m_ResourceUid is set by the xmResourceOpen handler and reset to Guid.Empty when the
            // resource closes.
            WriteDataToConnector(m_ResourceUid, val_);
        }

        void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_)
        {
            WriteDataToConnector(m_ResourceUid, frameUid_, pb_);
        }
        #endregion
        #region Private


        /// <summary>
        /// Opening is asynchronous: the connector replies with xmResourceOpen, or with an
        /// xmTransportError on failure.
        /// </summary>
        private void ConnectToResource()
        {
            LinkState = eLinkState.CONNECTING;
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }
        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4(@"Connected");
            m_ResourceUid = xm_.ResourceUid;
            // Both link states become CONNECTED, and ToDeviceQueProc only sends while LinkState is
            // CONNECTED.
            LinkState = eLinkState.CONNECTED;
            m_AstmImpl.AstmLinkState = eAstmLinkState.CONNECTED;
        }
        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4(@"Disconnected");
            // Only the resource UID is cleared here; LinkState is left unchanged.
            m_ResourceUid = Guid.Empty;
        }

        private void HandleMessage(xmDataAvailable xm_)
        {
            m_AstmImpl.HandleNewData(xm_.Data);
        }

        private void HandleMessage(xmError xm_)
        {
            // Only RESOURCE_NOT_FOUND and RESOURCE_IN_USE change the link state; other transport
            // errors are ignored. Errors that are not transport errors go to the parent.
            if (xm_ is xmTransportError)
            {
                xmTransportError xm = xm_ as xmTransportError;
                switch (xm.TransportError)
                {
                    case eTransportError.RESOURCE_NOT_FOUND:
                        LinkState = eLinkState.DISCONNECTED;
                        m_AstmImpl.AstmLinkState = eAstmLinkState.DISCONNECTED;
                        break;
                    case eTransportError.RESOURCE_IN_USE:
                        LinkState = eLinkState.DISCONNECTED;
                        m_AstmImpl.AstmLinkState = eAstmLinkState.DISCONNECTED;
                        break;
                }
            }
            else
            {
                PostToParent(xm_);
            }
        }

        ///////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// dispatches incoming messages to the matching handler.
        /// </summary>
        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The dynamic cast picks the HandleMessage overload that matches the runtime type. A
            // message type with no matching overload throws a runtime binder exception.
            HandleMessage((dynamic)xm_);
        }
        ///////////////////////////////////////////////////////////////////////////////
        private void HandleMessage(xmRun xm_)
        {
            // A run request starts the connection attempt; sending waits until the connection is
            // reported open.
            ConnectToResource();
        }
        ///////////////////////////////////////////////////////////////////////////////
        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            // Replies to the parent with this module's identity as an instrument-type device.
            xmDeviceInfoAvailable xm = new xmDeviceInfoAvailable(ModuleUid);
            xm.DevInfo = new DeviceInfo
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.DEVICE_INSTRUMENT,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description,
                
            };
            PostToParent(xm);
        }

        ///////////////////////////////////////////////////////////////////////////////
        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            // Only routed orders are handled; other routed wire messages are ignored.
            if (xm_.xwmMessage is xwmOrder)
            {
                var xm = (xm_.xwmMessage as xwmOrder);
                PacketBuffer pb = new PacketBuffer(xm.BinaryBlob, false);
                xAstmStorage astmMsg = new xAstmStorage();
                // An order that cannot be deserialized is logged and dropped without a status
                // message to its sender.
                if (!astmMsg.Deserialize(pb,true))
                {
                    m_log.Error("Unable to de-serilize ASTM from " + xm.GetType()?.ToString() + ", " + xm.MessageUid.ToString());
                    return;
                }

                // The assembly-qualified type name is stored so that ProcessDeviceQue and
                // InitializeTranslator can recognise order entries after a reload from disk.
                xAstmQueueEntry entry = new xAstmQueueEntry
                {
                    ContainerXwmType = xm.GetType().AssemblyQualifiedName,
                    MessageUid = xm.MessageUid,
                    Storage = astmMsg
                };

                // QueryBased only persists the order. Auto and Manual persist it and queue it for
                // sending. UploadOnly rejects it with E_FAIL. Any other value does nothing.
                switch (m_params[@"download_type"])
                {
                    case @"QueryBased":
                        m_RoutedMsgBuffer.Add(entry);
                        break;
                    case @"Auto":
                        m_RoutedMsgBuffer.Add(entry);
                        m_DeviceMsgQue.Add(entry);
                        break;
                    case @"Manual":
                        m_RoutedMsgBuffer.Add(entry);
                        m_DeviceMsgQue.Add(entry);
                        break;
                    case @"UploadOnly":
                        SendStatusMessage(xm_.xwmMessage.MessageUid, kvStatusCode.E_FAIL, "Instrument not set to accept Downloads");
                        m_log.Debug("Order received for an Upload Only Instrument");
                        break;
                }
            }
        }
        ///////////////////////////////////////////////////////////////////////////////
        private void ProcessDeviceQue()
        {
            // peek the que (we re-add the msg if failed)
            xAstmQueueEntry entry = m_DeviceMsgQue.Peek();
            // The entry is peeked rather than taken; it leaves m_DeviceMsgQue only when a sent or
            // failed callback removes it.
            if (entry == null)
            {
                // recipe que is empty, nothing todo
                return;
            }

            // save the current message
            vmMsg.Value = entry;

            // order message (download to the device)
            if (entry.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName)
            {
                // A fresh storage is built instead of resending the received one. It carries the
                // lab ID, names, DOB in yyyyMMdd format and sex, and for each order the sequence
                // number, first specimen ID, first test ID and collection time.
                var storage = new xAstmStorage();
                // what do we want to do here?  Normally this would just re-use the same storage as it came in
                // but for this instrument, we need to remove results data and add ancillary stuff
                // like sample patient type, specimen id, etc
                // we are going to port the bare minimum from the one it came in
                foreach (var patient in entry.Storage.Header.Patients)
                {
                    var newPatient = new xAstmPatient(storage);
                    storage.Header.Patients.Add(newPatient);

                    newPatient.f04_LabId = patient.f04_LabId;
                    newPatient.f06_Patient = new xAstmPatientInfo(storage) { c01_LastName = patient.f06_Patient.c01_LastName, c02_FirstName = patient.f06_Patient.c02_FirstName };
                    newPatient.FormatDateTime_f08 = @"yyyyMMdd";
                    newPatient.f08_DOB = patient.f08_DOB;
                    newPatient.f09_Sex = patient.f09_Sex;

                    foreach (var order in patient.Orders)
                    {
                        var newOrder = new xAstmOrder(storage);
                        newOrder.f02_SequenceNr = order.f02_SequenceNr;
                        newOrder.f03_SpecimenIds.Add(order.f03_SpecimenIds[0]);
                        newOrder.f05_TestIds.Add(order.f05_TestIds[0]);
                        newOrder.f08_SpecimenCollectionTimestamp = order.f08_SpecimenCollectionTimestamp;
                        newPatient.Orders.Add(newOrder);
                    }
                    // Set inside the patient loop, but it always writes the same value to the
                    // single terminator.
                    storage.Terminator.f03_TerminationCode = @"N";
                }

                // The outcome arrives later through OnAstmMessageSent or OnAstmMessageFail, which
                // clear vmMsg.
                m_AstmImpl.QueMessageToDevice(storage);
                return;
            }
        }

        ///////////////////////////////////////////////////////////////////////////////
        private void ToDeviceQueProc(ManualResetEvent exitEvent_)
        {
            // WaitOne(1000) makes this a one-second poll, and the loop ends as soon as the exit
            // event is signalled.
            while (true)
            {
                // check for exit every second
                if (exitEvent_.WaitOne(1000))
                {
                    break;
                }
               
                if (LinkState == eLinkState.CONNECTED)
                {
                    // second check the device msg que
                    if (!m_DeviceMsgQue.isEmpty)
                    {
                       // A non-null vmMsg means a message is still in flight, so a new one is not
                       // started until a callback clears it.
                       if( vmMsg.Value == null)
                        {
                            ProcessDeviceQue();
                        }
                    }
                }
            }
        }

        ///////////////////////////////////////////////////////////////////////////////
        #endregion

        xAstm1381Impl m_AstmImpl = new xAstm1381Impl();
        /// <summary>
        /// Entries waiting to go to the device, held in memory only and rebuilt from
        /// m_RoutedMsgBuffer at start-up.
        /// </summary>
        SyncList<xAstmQueueEntry> m_DeviceMsgQue = new SyncList<xAstmQueueEntry>();
        /// <summary>
        /// The in-flight entry, shared between the sending thread and the ASTM callbacks.
        /// </summary>
        VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();
        /// <summary>
        /// Persisted copy of accepted orders; entries leave it only after a successful download.
        /// </summary>
        DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;
        ThreadProcImpl m_ThreadToDevice = null;

        Guid m_ResourceUid = Guid.Empty;

        protected override void InitializeTranslator()
        {
            // The disk buffer is loaded before the ASTM layer and the thread start, so reloaded
            // orders can be queued first.
            m_RoutedMsgBuffer.ReadFromDisk();
            m_AstmImpl.Initialize(this);

            // In QueryBased mode, reloaded orders stay only in the buffer and are not queued for
            // sending.
            if (m_params[@"download_type"] != @"QueryBased")
            {
                var items = m_RoutedMsgBuffer.Find((itm) => itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName);
                foreach (var itm in items)
                {
                    m_DeviceMsgQue.Add(itm);
                }
            }

            // vmMsg is cleared before the sending thread starts, so the first poll can send the
            // first entry.
            vmMsg.Value = null;
            // for downloading, we need another thread since we could have no messages bottlenecking
            // the to-device data.
            m_ThreadToDevice = ThreadProcImpl.CreateThread(ToDeviceQueProc);
        }

        ///////////////////////////////////////////////////////////////////////////////
        protected override void DestroyTranslator()
        {
            try
            {
                // Setting DESTROYING first makes the thread's CONNECTED check fail, so no new send
                // starts during teardown.
                LinkState = eLinkState.DESTROYING;

                if (m_ThreadToDevice != null)
                {
                    // The thread is stopped and waited for before m_AstmImpl is destroyed, so the
                    // thread is no longer running when the ASTM layer goes away.
                    m_ThreadToDevice.Stop();
                    m_ThreadToDevice.WaitForExit();
                }
                m_AstmImpl.Destroy();
            }
            finally
            {
                // The finally block leaves the state DISCONNECTED even if stopping the thread or
                // destroying the ASTM layer throws.
                LinkState = eLinkState.DISCONNECTED;
            }
		}
        ///////////////////////////////////////////////////////////////////////////////
    }
}
