/*
 * Bridges an instrument's ASTM 1381 link to the framework's routed messages. Incoming xwmOrder
 * blobs are deserialized into queue entries and kept in a disk-backed buffer; depending on the
 * "download_type" parameter they may also go onto an in-memory device queue. A background thread
 * polls once a second and hands the head entry to xAstm1381Impl whenever the link is online and no
 * message is in flight. The ASTM callbacks then clear the in-flight slot vmMsg on success or NAK.
 * Received frames are either host queries, answered from buffered orders or with a dummy reply, or
 * results, which are normalized and posted to the data server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Linq;

using prineTia.Framework;

namespace prineTia.Translator.Pentra400
{
    /// <summary>
    /// Translator for the Pentra400
    /// </summary>
    public class QuaritoPentra400 : xTranslatorBase, IAstm1381Callback
    {
        /// <summary>
        /// IAstm Callbacks
        /// </summary>
        /// <param name="storage_"></param>
        void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
        {
            // vmMsg holds the entry that ProcessDeviceQue handed to the ASTM layer; while it is
            // non-null ToDeviceQueProc starts nothing else, so clearing it below releases the next
            // queued entry.
            if (vmMsg.Value != null)
            {
                // ProcessDeviceQue only peeks, so the in-flight entry stays at the head of the
                // device queue until a send callback removes it here.
                m_DeviceMsgQue.Remove(vmMsg.Value);
                // Dummy query replies carry Guid.Empty and never entered the routed buffer, so
                // they get no status message and no buffer removal.
                if (vmMsg.Value.MessageUid != Guid.Empty)
                {
                    SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.Complete, "Download Successful");
                    // Removing the order from the disk-backed buffer stops it being matched by a
                    // later query or reloaded by InitializeTranslator.
                    m_RoutedMsgBuffer.Remove(vmMsg.Value);
                }
                vmMsg.Value = null;
            }
        }
        /// <summary>
        /// On a NAK the entry leaves the device queue but stays in m_RoutedMsgBuffer, so a later
        /// query for that specimen can still find it and a restart outside QueryBased mode queues
        /// it again.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
        {
            if (vmMsg.Value != null)
            {
                if (vmMsg.Value.MessageUid != Guid.Empty)
                {
                    SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.Error, "Instrument Nak'ed message");
                }
                m_DeviceMsgQue.Remove(vmMsg.Value);
                vmMsg.Value = null;
            }
        }
        void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
        {
            //
            // Two types of ASTM messages can be received.
            //    Query request
            //    Sample Result
            //
            xAstmQuery query = storage_.Header.Queries.FirstOrDefault();

            // This serialization feeds only the debug log of the received message.
            PacketBuffer pb = new PacketBuffer();
            pb = storage_.Serialize(pb);

            m_log.Debug1("Astm Message Received: " + Environment.NewLine + pb.GetRangeCopyAsString(0, pb.Length));

            if (query != null)
            {
                //
                // Check for queued order for this sample
                xAstmQueueEntry entry = xAstmUtil.makeQueue(query.f03_StartingRangeId.c02_SpecimenId, m_RoutedMsgBuffer);
                // makeQueue searches the routed buffer by the queried specimen id; when it returns
                // an entry, that order is queued for download.
                if (entry != null)
                {
                    m_DeviceMsgQue.Add(entry);
                }
                else
                {
                    xAstmQuery firstQuery = storage_.Header.Queries.FirstOrDefault();
                    if (firstQuery == null)
                        throw new Exception("No Query records present");
                    // The received query is marked with status "X". The dummy entry built next
                    // makes ProcessDeviceQue answer with a reply whose terminator code is "I".
                    firstQuery.f13_StatusCode = "X";

                    xAstmQueueEntry dummyQry = new xAstmQueueEntry();
                    dummyQry.MessageUid = Guid.Empty;
                    dummyQry.ContainerXwmType = m_DummyQuery;
                    dummyQry.Storage = storage_;
                    m_DeviceMsgQue.Add(dummyQry);
                    // Returning here skips the result handling, which belongs only to frames
                    // without a query record.
                    return;
                }
            }
            else
            {
                // A header processing ID of "Q" marks the whole message as quality control, and
                // every order in it gets the QC treatment.
                bool isQc = false;
                // Check to see if this is a QC sample
                if (storage_.Header.f12_ProcessingID == "Q")
                {
                    //
                    // Need to set the Patient Lab ID and the specimen-type to SRM
                    isQc = true;
                }

                foreach (xAstmPatient pt in storage_.Header.Patients)
                {
                    // 
                    // Need to set the test-status = F, All of the tests were successful
                    foreach (xAstmOrder order in pt.Orders)
                    {
                        if (isQc)
                        {
                            // 0   1   2   3   4    5
                            //  : ^ 9 9 8 6 2 9 ^ 0:
                            string[] toks = order.f03_SpecimenIds.ToArray();
                            // The specimen id field must have at least six components, with the
                            // control name at index 4 and the lot at index 5. Returning exits the
                            // whole callback, so later orders are not processed and no results are
                            // posted.
                            if (toks.Length < 6)
                            {
                                m_log.Error("Control Order O.2 does not contain Lot Number");
                                return;
                            }
                            m_log.Debug("Received Control: Name = " + toks[4] + "  Lot # = " + toks[5]);
                            // Short lot numbers are right-padded with spaces to nine characters,
                            // so "12345" becomes "12345    ".
                            if (toks[5].Length < 9)
                            {
                                toks[5] = toks[5].PadRight(9, ' ');
                            }

                            // The lot number becomes the patient lab id, and the specimen type is
                            // forced to "SRM" for controls.
                            pt.f04_LabId = toks[5];
                            order.f16_SpecimenDescriptor.c01_SpecimenType = "SRM";
                        }
                        else
                        {
                            // This maps the instrument's numeric specimen codes to framework
                            // codes, and any unlisted code falls back to "SRM". ProcessDeviceQue
                            // does the reverse, sending "1" for SRM, "2" for URN and "3" for
                            // anything else.
                            string instType = "SRM";
                            switch (order.f16_SpecimenDescriptor.c01_SpecimenType)
                            {
                                case "1":
                                    instType = "SRM";
                                    break;
                                case "2":
                                    instType = "URN";
                                    break;
                                case "3":
                                    instType = "PLA";
                                    break;
                            }
                            order.f16_SpecimenDescriptor.c01_SpecimenType = instType;
                        }
                        // 
                        // Need to set the Results Date
                        order.f23_ResultsReportTimestamp = DateTime.Now;

                        // Only results with status "M" are rewritten to "F"; every other status
                        // passes through unchanged.
                        foreach (xAstmResult res in order.Results)
                        {
                            if (res.f09_ResultStatus == "M")
                                res.f09_ResultStatus = "F";
                        }
                    }
                }

                PacketBuffer serData = new PacketBuffer();

                // The normalized storage is wrapped in an xwmResults with a fresh id. The
                // recipient uid is left empty because the wrapper message names the data server
                // directly.
                xwmResults results = new xwmResults();
                results.MessageUid = Guid.NewGuid();
                results.SendingEntityUidType = kvKey.KeyEngineUid;
                results.SendingEntityUid = ConfigDb.Instance.EngineUid;
                results.RecipientEntityUidType = kvKey.KeyDeviceUid;
                results.RecipientEntityUid = Guid.Empty;
                results.SourceDeviceUid = ModuleUid;
                results.BlobType = kvKey.KeyAll;
                // Serialize fills serData, and the copy covers its full length, so the blob holds
                // the complete edited ASTM message.
                results.BinaryBlob = storage_.Serialize(serData).GetRangeCopy(0, serData.Length);

                // Ok, let's send a result to the QUARITO_DATA_SERVER...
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
        /// <summary>
        /// Both send paths write to the connector resource recorded when the resource opened; after
        /// a close that id is Guid.Empty.
        /// </summary>
        void IAstm1381Callback.SendToDevice(eAstmControlChar val_)
        {
            WriteDataToConnector(m_ResourceUid, val_);
        }
        void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_)
        {
            WriteDataToConnector(m_ResourceUid, frameUid_, pb_);
        }

        //--------------------------------

        private void ConnectToResource()
        {
            // The link stays Connecting until xmResourceOpen sets Online or an Opening transport
            // error sets Offline.
            LinkState = eLinkState.Connecting;
            ((xIMessageQueHandler)m_Connector).Post(new xmOpenResource(ModuleUid));
        }

        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Connected");
            // The resource id is kept for every later write through SendToDevice.
            m_ResourceUid = xm_.ResourceUid;

            LinkState = eLinkState.Online;
            // Putting the ASTM layer into T1_IDLE after the link goes Online lets the polling
            // thread start transmitting.
            m_AstmImpl.AstmLinkState = eAstmLinkState.T1_IDLE;
        }
        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            // Only the resource id is reset here; LinkState changes only through a Closed
            // transport error.
            m_ResourceUid = Guid.Empty;
        }
        private void HandleMessage(xmDataAvailable xm_)
        {
            m_AstmImpl.HandleNewData(xm_.Data);
        }
        private void HandleMessage(xmError xm_)
        {
            // Only Opening and Closed transport errors change state, and both take the link and
            // ASTM layer offline. Other transport errors are dropped, and errors of any other kind
            // are forwarded to the parent.
            if (xm_ is xmTransportError)
            {
                xmTransportError xma = xm_ as xmTransportError;
                switch (xma.TransportError)
                {
                    case eTransportError.Opening:
                        LinkState = eLinkState.Offline;
                        m_AstmImpl.AstmLinkState = eAstmLinkState.NO_CONNECTION;
                        break;
                    case eTransportError.Closed:
                        LinkState = eLinkState.Offline;
                        m_AstmImpl.AstmLinkState = eAstmLinkState.NO_CONNECTION;
                        break;
                }
            }
            else
                PostToParent(xm_);
        }

        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The dynamic cast picks the HandleMessage overload from the message's runtime type. A
            // type with no matching overload makes the runtime binder throw.
            HandleMessage((dynamic)xm_);
        }

        /// <summary>
        /// The ASTM 1381 protocol engine is initialized with this object as its callback in
        /// InitializeTranslator.
        /// </summary>
        private xAstm1381Impl m_AstmImpl = new xAstm1381Impl();

        //
        // Message queue to Device
        private SyncList<xAstmQueueEntry> m_DeviceMsgQue = new SyncList<xAstmQueueEntry>();

        //
        // Buffer for messages routed to this device.   Waiting for sample result to trigger download
        private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;

        //
        // Current message being transmitted
        private VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();

        /// <summary>
        /// This marker type tells ProcessDeviceQue to send a "no information" reply instead of an
        /// order.
        /// </summary>
        private const string m_DummyQuery = "internal-dummy-query-type";

        private Guid m_ResourceUid = Guid.Empty;

        private ThreadProcImpl m_ThreadToDevice;

        public QuaritoPentra400(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
            // Each module gets its own queue file named after the module, under the configured
            // database directory.
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db"));
        }


        //--------------------------------

        private void HandleMessage(xmRun xm_)
        {
            // xmRun is the cue to open the connector resource.
            ConnectToResource();
        }

        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable result = new xmDeviceInfoAvailable(ModuleUid);
            result.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Analyzer,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };
            PostToParent(result);
        }
        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            // Only xwmOrder payloads are handled; any other routed wire message is ignored.
            if (xm_.xwmMessage is xwmOrder)
            {
                xwmOrder order = xm_.xwmMessage as xwmOrder;
                PacketBuffer pb = new PacketBuffer(order.BinaryBlob, false);
                xAstmStorage atsmMsg = new xAstmStorage();
                if (!atsmMsg.Deserialize(pb))
                {
                    m_log.Error("Unable to de-serilize ASTM from " + order.GetType()?.ToString() + ", " + order.MessageUid.ToString());
                    return;
                }

                xAstmQueueEntry entry = new xAstmQueueEntry();
                // The assembly-qualified type name is stored with the entry; ProcessDeviceQue and
                // InitializeTranslator compare against it to recognize real orders.
                entry.ContainerXwmType = order.GetType().AssemblyQualifiedName;
                entry.MessageUid = order.MessageUid;
                entry.Storage = atsmMsg;

                // 
                // In queryBased, the order is hold until a request for the sample results
                string dwnType = m_params["download_type"];
                // QueryBased only buffers the order until the instrument asks for it. Auto and
                // Manual also queue it for immediate download. Any other value matches no case, so
                // the order is neither buffered nor queued.
                switch (dwnType)
                {
                    case "QueryBased":
                        m_RoutedMsgBuffer.Add(entry);
                        break;
                    case "Auto":
                        m_RoutedMsgBuffer.Add(entry);
                        m_DeviceMsgQue.Add(entry);
                        break;
                    case "Manual":
                        m_RoutedMsgBuffer.Add(entry);
                        m_DeviceMsgQue.Add(entry);
                        break;
                    case "UploadOnly":
                        // Upload-only instruments reject the order with an error status back to
                        // the sender.
                        SendStatusMessage(xm_.xwmMessage.MessageUid, kvStatusCode.Error, "Instrument not set to accept Downloads");
                        m_log.Debug("Order received for an Upload Only Instrument");
                        break;
                }
            }
        }
        //--------------------------------



        private void ProcessDeviceQue()
        {
            //
            // Try to make a packet to send to the Device.

            xAstmQueueEntry entry = m_DeviceMsgQue.Peek();
            // Peek leaves the entry at the head of the queue; it is removed only by the send or
            // fail callback.
            if (entry == null)
            {
                return;     // Nothing to do
            }
            // vmMsg is set before the message is built so the polling thread cannot start a second
            // transmission meanwhile.
            vmMsg.Value = entry;

            PacketBuffer pb = new PacketBuffer();
            xAstmStorage astmMsg = new xAstmStorage();

            // The outgoing message is a new storage that copies only selected patient and order
            // fields from the buffered request.
            if (entry.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName)
            {
                foreach (xAstmPatient Reqpt in entry.Storage.Header.Patients)
                {
                    xAstmPatient pat = new xAstmPatient(astmMsg);
                    astmMsg.Header.Patients.Add(pat);
                    pat.f04_LabId = Reqpt.f04_LabId;
                    pat.f06_Patient = new xAstmPatientInfo(astmMsg)
                    {
                        c01_LastName = Reqpt.f06_Patient.c01_LastName,
                        c02_FirstName = Reqpt.f06_Patient.c02_FirstName
                    };
                    pat.FormatDateTime_f08 = "yyyyMMdd";
                    pat.f08_DOB = Reqpt.f08_DOB;
                    pat.f09_Sex = Reqpt.f09_Sex;

                    foreach (xAstmOrder Reqorder in Reqpt.Orders)
                    {
                        xAstmOrder order = new xAstmOrder(astmMsg);
                        order.f02_SequenceNr = Reqorder.f02_SequenceNr;
                        // Only the first specimen id and the first test id are copied, so each
                        // request order needs at least one of each.
                        order.f03_SpecimenIds.Add(Reqorder.f03_SpecimenIds[0]);
                        order.f05_TestIds.Add(Reqorder.f05_TestIds[0]);
                        order.f08_SpecimenCollectionTimestamp = Reqorder.f08_SpecimenCollectionTimestamp;
                        // Each downloaded order gets action code "N".
                        order.f12_ActionCode = "N";
                        switch (Reqorder.f16_SpecimenDescriptor.c01_SpecimenType)
                        {
                            case "SRM":
                                order.f16_SpecimenDescriptor.c01_SpecimenType = "1";
                                break;
                            case "URN":
                                order.f16_SpecimenDescriptor.c01_SpecimenType = "2";
                                break;
                            default:
                                order.f16_SpecimenDescriptor.c01_SpecimenType = "3";
                                break;
                        }
                        pat.Orders.Add(order);
                    }
                    // The terminator is set to "N" on the whole message, and the serialization
                    // that follows feeds only the debug log.
                    astmMsg.Terminator.f03_TerminationCode = "N";
                    pb = new PacketBuffer();
                    pb = astmMsg.Serialize(pb);

                    m_log.Debug1("Queing ASTM Message: " + Environment.NewLine + pb.GetRangeCopyAsString(0, pb.Length));
                    astmMsg.Terminator.f03_TerminationCode = "N";
                }
                // All patients and orders of the entry are queued to the ASTM layer as one
                // message.
                m_AstmImpl.QueMessageToDevice(astmMsg);
            }
            else if (entry.ContainerXwmType == m_DummyQuery)
            {
                // The dummy reply is a fresh storage with no records added here, only a terminator
                // code of "I".
                astmMsg.Terminator.f03_TerminationCode = "I";
                pb = new PacketBuffer();
                pb = astmMsg.Serialize(pb);

                m_log.Debug1("Queing ASTM Message: " + Environment.NewLine + pb.GetRangeCopyAsString(0, pb.Length));

                m_AstmImpl.QueMessageToDevice(astmMsg);
            }
        }


        private void ToDeviceQueProc(ManualResetEvent exitEvent_)
        {
            while (true)
            {
                // WaitOne returns true once the exit event is set, ending the loop. Otherwise the
                // loop wakes about once a second and starts at most one message per wake.
                if (exitEvent_.WaitOne(1000)) break;

                //
                // Process Device Queue
                if (LinkState == eLinkState.Online)
                {
                    if (m_DeviceMsgQue.isEmpty) continue;
                    // Ok, do we have anything to send?
                    if (vmMsg.Value == null)   // No qurrentMessage
                    {
                        // A new message starts only when none is in flight, which keeps
                        // transmissions strictly one at a time.
                        ProcessDeviceQue();
                    }
                }
            }
        }



        protected override void InitializeTranslator()
        {
            // The ASTM engine is wired to this callback before the polling thread starts.
            m_AstmImpl.Initialize(this);
            //
            // Load all Queued Messages
            string dwnType = m_params["download_type"];
            // In every mode except QueryBased, orders persisted from an earlier run are queued
            // again for download.
            if (dwnType != "QueryBased")
            {
                List<xAstmQueueEntry> entries = m_RoutedMsgBuffer.Find(itm => { return itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName; });
                foreach (xAstmQueueEntry entry in entries)
                {
                    m_DeviceMsgQue.Add(entry);
                }
            }
            // No message is in flight at startup, so the first queued entry can be sent as soon as
            // the link is online.
            vmMsg.Value = null;
            m_ThreadToDevice = ThreadProcImpl.CreateThread(ToDeviceQueProc);
        }

        protected override void DestroyTranslator()
        {
            try
            {
                // LinkState moves off Online first, so the polling thread stops starting sends
                // before it is shut down.
                LinkState = eLinkState.StopRunning;
                if (m_ThreadToDevice != null)
                {
                    m_ThreadToDevice.Stop();
                    // The thread must have exited before the ASTM engine is destroyed, so no
                    // message is queued to a torn-down engine.
                    m_ThreadToDevice.WaitForExit();
                }

                m_AstmImpl.Destroy();
            }
            finally
            {
                // The finally block leaves the link Offline even if stopping the thread or the
                // engine throws.
                LinkState = eLinkState.Offline;
            }
        }

    }
}
