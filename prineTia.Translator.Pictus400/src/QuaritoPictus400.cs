/*
 * Bridges an ASTM 1381 instrument link and the framework's routed wire messages in both
 * directions. Orders arrive as routed xwmOrder blobs, are deserialized and kept in a disk-backed
 * buffer. Depending on the download_type parameter they are queued at once or held until the
 * instrument asks for them. A download thread sends the head of the device queue whenever the link
 * is connected and nothing is in flight. A second thread periodically queues an ALL results query;
 * returned results are regrouped per specimen, remapped and posted as xwmResults to the data
 * server and to each destination route. Two shared flags gate both threads: vmMsg marks the entry
 * in flight and vmQueMsg marks an outstanding query; they are set when sending and cleared by the
 * ASTM callbacks, a timer or disconnect handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using prineTia.Framework;

namespace prineTia.Translator.Pictus400
{
    /// <summary>This is the actual plugin implementation that will be called by the plugin loader.</summary>
    /// <remarks> This class is derived from the proper class along with the implementation of any inteferces.</remarks>
    public class QuaritoPictus400 : xTranslatorBase,
                                IAstm1381Callback
    {
        //FILE I/O - Astm Message Buffering
        private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer = null;
        //FILE I/O - results received
        private DiskBackedSyncList<PictusQueEntry> m_ResultsReceivedQue = null;
        //internal query type
        private const string m_DummyQuery = "internal-dummy-query-type";

        //this is what the class does
        private xAstm1381Impl m_AstmImpl = new xAstm1381Impl();
        //thread to do the polling and sending queries for results
        private ThreadProcImpl m_ThreadResults;
        //this is the sequential list of messages to send to Astm
        private SyncList<xAstmQueueEntry> m_DeviceMsgQue = new SyncList<xAstmQueueEntry>();
        //this is the sequential list of queries to send to the Instrument
        private SyncList<xAstmQueueEntry> m_DeviceQuery = new SyncList<xAstmQueueEntry>();
        //current queue Element - keeps a copy when popped off the stack until we are done, keep the state of "request in progress"
        private VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();
        //true if we are currently sending a query
        private VarMutex<bool> vmQueMsg = new VarMutex<bool>();
        /// <summary>
        /// Read from polling_period in InitializeTranslator and raised to at least 300, then
        /// multiplied by 1000 as the ResultProc wait in milliseconds.
        /// </summary>
        private int m_queryTimeout;                 //how long to wait before requesting new results from instrument valid for polling

        //id of the resource LIS can write to
        private Guid m_ResourceUid = Guid.Empty;
        //list of routes found for the LIS
        private List<xModule> m_Routes;
        //modality timer box
        private quaritoPictus_TimerBox m_TimerBox = new quaritoPictus_TimerBox();
        /// <summary>
        /// Worker thread running DownloadProc, which takes at most one entry off m_DeviceMsgQue per
        /// period.
        /// </summary>
        private ThreadProcImpl m_ThreadDownload;
        /// <summary>
        /// In seconds, from download_period with a default of 120 and no lower bound.
        /// </summary>
        private int m_downloadTimeout;                  //how long to wait before checking the que to see if you should send a result

        #region IAstm1381Listener Implementation
        /// <summary>
        /// Called when the ASTM layer reports a message delivered. The in-flight entry leaves the
        /// device queue, so DownloadProc moves on to the next head. Only entries with a real
        /// MessageUid, which are routed orders, get a DONE status and leave the disk buffer. Query
        /// and not-found entries carry Guid.Empty and skip that step. Clearing vmMsg lets the next
        /// send start.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
        {
            if (vmMsg.Value != null)
            {
                m_DeviceMsgQue.Remove(vmMsg.Value);
                if (vmMsg.Value.MessageUid != Guid.Empty)
                {
                    base.SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.DONE, "Download Successful", kvErrorCode.NONE, null);
                    // Remove this message from the buffer
                    m_RoutedMsgBuffer.Remove(vmMsg.Value);
                }
                
                vmMsg.Value = null;
            }
            // After a query goes out, the Query timer is armed; OnAstmMessageReceived stops it
            // when any reply comes in.
            if (vmQueMsg.Value == true)
            {
                m_TimerBox.StartTimer(ePictusTimer.Query);
            }
        }

        /// <summary>
        /// Called when the instrument rejects a message. Any outstanding query counts as over, so
        /// ResultProc may poll again. A routed order with a non-empty MessageUid gets an ERROR
        /// status and leaves the device queue but stays in m_RoutedMsgBuffer, so
        /// InitializeTranslator queues it again for non-QueryBased download types. Query and
        /// not-found entries are logged as a failed query and dropped.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
        {
            vmQueMsg.Value = false;
            if (vmMsg.Value != null && vmMsg.Value.MessageUid != Guid.Empty)
            {
                base.SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.ERROR, "Instrument Nak'ed message", kvErrorCode.NONE, null);
                // Remove this message from the device queue
                m_DeviceMsgQue.Remove(vmMsg.Value);
                vmMsg.Value = null;
            }
            else
            {
                m_log.Error("Pictus Nak'ed Query message");
                // vmMsg can be null here because the first branch also requires a non-empty
                // MessageUid.
                if (vmMsg.Value != null)
                {
                    m_DeviceMsgQue.Remove(vmMsg.Value);
                }
                vmMsg.Value = null;
            }
        }

        /// <summary>
        /// Handles every message the instrument sends. A message carrying a query record is the
        /// instrument asking for orders; any other message is treated as results.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
        {
            //Convert back to bytes for logging
            var pb = new PacketBuffer();
            pb = storage_.Serialize(pb);

            m_log.Debug1("Astm Message Received: " + Environment.NewLine + pb.GetRangeCopyAsString(0, pb.Length));
            // Starts as the current time and ends up as the timestamp recorded for this batch of
            // results; see the comparison inside the result loop.
            DateTime result = DateTime.Now;
            PacketBuffer resultsPb = null;

            //Instrument Query Message
            xAstmQuery q = storage_.Header.Queries.FirstOrDefault();
            bool found = false;

            //Turn off timer_
            m_TimerBox.StopTimer(ePictusTimer.Query);

            if (q != null)
            {
                m_log.Debug("Processing Instrument Query: " + q.f03_StartingRangeId.c02_SpecimenId);
                // The comparison uses ToUpper, so ALL matches in any letter case. In that case
                // each entry makeQueueList builds from the buffer is queued; otherwise makeQueue
                // looks up the one specimen id.
                if (q.f03_StartingRangeId.c02_SpecimenId.ToUpper() == "ALL")
                {
                    List<xAstmQueueEntry> list = xAstmUtil.makeQueueList(m_RoutedMsgBuffer);
                    foreach (xAstmQueueEntry _entry in list)
                    {
                        m_DeviceMsgQue.Add(_entry);

                        found = true;
                    }
                }
                else
                {
                    xAstmQueueEntry astmQue = xAstmUtil.makeQueue(q.f03_StartingRangeId.c02_SpecimenId, m_RoutedMsgBuffer);
                    if (astmQue != null)
                    {
                        m_DeviceMsgQue.Add(astmQue);
                        found = true;
                    }
                }

                if (found != true)
                {
                    xAstmStorage storageNotFound = new xAstmStorage();
                    storageNotFound.Terminator.f03_TerminationCode = "I";
                    xAstmQueueEntry entry = new xAstmQueueEntry();
                    entry.MessageUid = Guid.Empty;
                    entry.ContainerXwmType = typeof(xwmOrder).AssemblyQualifiedName;
                    entry.Storage = storageNotFound;
                    m_DeviceMsgQue.Add(entry);
                    
                }
            }
            //Instrument Data Message (Results)
            else
            {
                //Results in ASTM Message from instrument
                xAstmStorage astmStorage = null;

                //end of query
                if (storage_.Terminator.f03_TerminationCode == "I")
                {
                    vmQueMsg.Value = false;
                }
                else
                {
                    //Peek at the next message
                    if( m_ResultsReceivedQue.Count != 0)
                    {
                        // When results have been recorded before, the baseline timestamp comes
                        // from m_ResultsReceivedQue.Next() instead of the current time.
                        result = m_ResultsReceivedQue.Next().Timestamp;
                    }
                    //Create a list of patient/order storages
                    List<xAstmStorage> storages = new List<xAstmStorage>();

                    // Orders are regrouped into new storages, each holding one patient record.
                    // Orders that share the same first specimen id land in the same storage.
                    foreach (xAstmPatient patient in storage_.Header.Patients)
                    {
                        int oseq = 1;
                        foreach (xAstmOrder order in patient.Orders)
                        {
                            // Action codes other than A, C or N are forced to N; for example Q
                            // becomes N.
                            var allowed_actions = new List<string> { "A", "C", "N" };

                            if (!allowed_actions.Contains(order.f12_ActionCode))
                            {
                                order.f12_ActionCode = "N";
                            }

                            //find the storage to add the order to
                            astmStorage = null;
                            // The search runs over every storage built so far, from any patient,
                            // for one whose first patient already has an order with this first
                            // specimen id. On a match, numbering continues after its orders; for
                            // example, two existing orders give oseq 3.
                            foreach (xAstmStorage tmpStorage in storages)
                            {
                                xAstmOrder xOder = tmpStorage.Header.Patients[0].Orders.Find(delegate (xAstmOrder xo)
                                {
                                    return xo.f03_SpecimenIds[0] == order.f03_SpecimenIds[0];
                                });
                                if (xOder != null)
                                {
                                    astmStorage = tmpStorage;
                                    oseq = tmpStorage.Header.Patients[0].Orders.Count + 1;
                                    break;
                                }
                            }
                            //if there is no storage create one and add it to the list, and reset the order sequence
                            if (astmStorage == null)
                            {
                                // No match, so createStorage copies the header and this patient
                                // into a new storage and numbering restarts at 1.
                                astmStorage = createStorage(storage_, patient);
                                storages.Add(astmStorage);
                                oseq = 1;
                            }

                            //Convert the order into an instrument understandable action
                            string tmpspecType = string.Empty;

                            // Maps instrument specimen names to three-letter codes; any other
                            // value becomes an empty string.
                            switch (order.f16_SpecimenDescriptor.c01_SpecimenType)
                            {
                                case "Serum":
                                    tmpspecType = "SRM";
                                    break;
                                case "Plasma":
                                    tmpspecType = "PLA";
                                    break;
                                case "Urine":
                                    tmpspecType = "URN";
                                    break;
                                case "CSF":
                                    tmpspecType = "CSF";
                                    break;
                            }

                            // This writes into the source order's descriptor object, which is then
                            // assigned as-is to the new order below.
                            order.f16_SpecimenDescriptor.c01_SpecimenType = tmpspecType;


                            // The copy keeps only the first specimen id, the first instrument
                            // specimen id and the first test code, so each of those lists needs at
                            // least one element.
                            xAstmOrder xastmOrder = new xAstmOrder(astmStorage)
                            {
                                f02_SequenceNr = oseq++,
                                f03_SpecimenIds = new List<string> { order.f03_SpecimenIds[0] },
                                f04_InstumentSpecimenIds = new List<string> { order.f04_InstumentSpecimenIds[0] },
                                f05_TestIds = new xAstmSerializableList<xAstmTestInfo> {
                                    new xAstmTestInfo(astmStorage)
                                    {
                                        c04_TestCode = order.f05_TestIds[0].c04_TestCode
                                    }
                                },
                                f06_Priorities = order.f06_Priorities,
                                f08_SpecimenCollectionTimestamp = order.f08_SpecimenCollectionTimestamp,
                                f12_ActionCode = order.f12_ActionCode,                  // as mapped above
                                f16_SpecimenDescriptor = order.f16_SpecimenDescriptor
                            };
                            astmStorage.Header.Patients[0].Orders.Add(xastmOrder);
                           

                            // An order without results is added and then removed again, so it is
                            // never posted. A storage can end up with no orders, which the posting
                            // loop skips.
                            if (order.Results.Count == 0)
                            {
                                astmStorage.Header.Patients[0].Orders.Remove(xastmOrder);
                            }
                            else
                            {
                                //Instrument Result: Storage Header( Order (Results) )

                                int rseq = 1;
                                // rseq numbers results from 1 within each copied order.
                                foreach (xAstmResult result_ in order.Results)
                                {

                                    //If Null or Empty -- Fill in xLIS with notifications to result page
                                    if (result_.f04_ResulValues.Count > 0)
                                    {
                                        string tmpResult = result_.f04_ResulValues[0];
                                        // These placeholder values are dropped, leaving an empty
                                        // value list, which the copy below carries over as an
                                        // empty list.
                                        if (tmpResult == "N/A" || tmpResult == "Cancelled" || tmpResult == "No Value")
                                        {
                                            result_.f04_ResulValues.Clear();
                                        }
                                    }


                                    //Map results
                                    string tmpabnormal = string.Empty;
                                    // Only N and A pass through; any other abnormal flag becomes
                                    // empty. The list must hold at least one element.
                                    string abnormalZero = result_.f07_ResultAbnormal[0];
                                    switch (abnormalZero)
                                    {
                                        case "N":
                                            tmpabnormal = "N";
                                            break;
                                        case "A":
                                            tmpabnormal = "A";
                                            break;
                                    }
                                    result_.f07_ResultAbnormal[0] = tmpabnormal;

                                    string tmpStatus = string.Empty;
                                    // Status P, F or X is kept; anything else becomes empty.
                                    switch (result_.f09_ResultStatus)
                                    {
                                        case "P":
                                            tmpStatus = "P";
                                            break;
                                        case "F":
                                            tmpStatus = "F";
                                            break;
                                        case "X":
                                            tmpStatus = "X";
                                            break;
                                    }
                                
                                    result_.f09_ResultStatus = tmpStatus;
                                    // Keeps the latest completed timestamp seen. For example, a
                                    // baseline of 09:30 and a result completed at 10:15 makes
                                    // result 10:15, while a result completed at 08:00 leaves it at
                                    // 09:30.
                                    if (DateTime.Compare(result, result_.f13_CompletedTimestamp) < 0)
                                    {
                                        result = result_.f13_CompletedTimestamp;
                                    }
                                    // Each result copy keeps the first test code, the first value
                                    // if any and the first abnormal flag.
                                    xAstmResult xastmResult = new xAstmResult(astmStorage)
                                    {
                                        f02_SequenceNr = rseq++,
                                        f03_TestIds = new xAstmSerializableList<xAstmTestInfo> {
                                            new xAstmTestInfo(astmStorage)
                                            {
                                                c04_TestCode = result_.f03_TestIds[0].c04_TestCode
                                            }
                                        },
                                        f04_ResulValues = result_.f04_ResulValues.Count > 0 ? new List<string> { result_.f04_ResulValues[0] } : new List<string>(),
                                        f05_Units = result_.f05_Units,
                                        f07_ResultAbnormal = new List<string> { result_.f07_ResultAbnormal[0] },
                                        f09_ResultStatus = result_.f09_ResultStatus,
                                        f13_CompletedTimestamp = result_.f13_CompletedTimestamp,
                                        f14_InstrumentId = result_.f14_InstrumentId
                                    };
                                    xastmOrder.Results.Add(xastmResult);

                                }
                            }

                        }
                    }
                    //create all these packets and post them instead of queuing them
                    foreach (xAstmStorage tmpStorage in storages)
                    {
                        // Storages left without orders, because none of their orders had results,
                        // are not posted.
                        if (tmpStorage.Header.Patients[0].Orders.Count != 0)
                        {
                            // Each posting overwrites resultsPb. After the loop it holds the
                            // serialized bytes of the last storage posted, and it stays null when
                            // nothing was posted.
                            resultsPb = createAndPostxwmResults(tmpStorage);
                        }
                    }

                    // With nothing posted, the query is closed and no timestamp is recorded.
                    if (resultsPb == null)
                    {
                        vmQueMsg.Value = false;
                        return;
                    }

                    // ResultProc reads m_ResultsReceivedQue.Peek().Timestamp plus one second as
                    // the start of the next query range.
                    PictusQueEntry resultsEntry = new PictusQueEntry();
                    resultsEntry.MessageUid = Guid.NewGuid();
                    resultsEntry.Timestamp = result;
                    resultsEntry.Storage = resultsPb;
                    m_ResultsReceivedQue.Add(resultsEntry);

                    //whether or not we successfully created messages to send, the device is done with this query so it may move on
                    vmQueMsg.Value = false;
                }

            }
        }


        private PacketBuffer createAndPostxwmResults(xAstmStorage storage_)
        {
            // Wraps one serialized storage in a single xwmResults. It is posted first to the data
            // server and then to each route in m_Routes; every posting shares the same wire
            // message instance and MessageUid. Returns the buffer the storage was serialized into.
            PacketBuffer pb = new PacketBuffer();

            xwmResults wm = new xwmResults();
            wm.MessageUid = Guid.NewGuid();
            wm.SendingEntityUidType = kvKey.MODULE_UID;
            wm.SendingEntityUid = ConfigDbBase<ConfigDb>.Instance.EngineUid;
            wm.RecipientEntityUidType = kvKey.ENGINE_UID;
            wm.RecipientEntityUid = Guid.Empty;
            wm.SourceDeviceUid = this.ModuleUid;
            wm.BlobType = kvKey.ASTM;
            // Serialize fills pb, and the blob is a copy of its bytes from 0 to Length.
            wm.BinaryBlob = storage_.Serialize(pb).GetRangeCopy(0, pb.Length);
            xmRoutedWireMessage _xm = new xmRoutedWireMessage(ModuleUid, ConfigDbBase<ConfigDb>.Instance.QuaritoDataServerUid, wm);
            PostToParent(_xm);

            foreach (xModule route in m_Routes)
            {
                _xm = new xmRoutedWireMessage(ModuleUid, route.module_uid, wm);
                PostToParent(_xm);
            }
            return pb;
        }

        //creates a xAstmStorage with just the header and the patient information
        private xAstmStorage createStorage(xAstmStorage storage_, xAstmPatient patient)
        {
            // Builds a storage holding copies of the sender id, version and timestamp, plus one
            // patient numbered 1 with the practice id, lab id, last and first name, and DOB.
            xAstmStorage r = new xAstmStorage();
            r.Header = new xAstmHeader(r)
            {
                f05_SenderId = storage_.Header.f05_SenderId,
                f13_Version = storage_.Header.f13_Version,
                f14_Timestamp = storage_.Header.f14_Timestamp
            };
            // Without a practice id, the names are blanked on the incoming patient itself before
            // copying, so the copy carries empty names. The initial is cleared too but is never
            // copied.
            if (String.IsNullOrEmpty(patient.f03_PracticeId))
            {
                patient.f06_Patient.c01_LastName = "";
                patient.f06_Patient.c02_FirstName = "";
                patient.f06_Patient.c03_Initial = "";
            }
            xAstmPatient rpatient = new xAstmPatient(r)
            {
                f02_SequenceNr = 1,
                f03_PracticeId = patient.f03_PracticeId,
                f04_LabId = patient.f04_LabId,
                f06_Patient = new xAstmPatientInfo(r)
                {
                    c01_LastName = patient.f06_Patient.c01_LastName,
                    c02_FirstName = patient.f06_Patient.c02_FirstName
                },
                f08_DOB = patient.f08_DOB


            };

            r.Header.Patients.Add(rpatient);
            return r;
        }
        #endregion

        #region Callback support functions
        /// <summary>
        /// Lets the ASTM layer write to this module's logger.
        /// </summary>
        ILogger IAstm1381Callback.ProvideLogger()
        {
            return m_log;
        }

        string IAstm1381Callback.ProvideModuleName()
        {
            return this.ModuleName;
        }

        /// <summary>
        /// Control characters and frames from the ASTM layer go to the resource opened in
        /// HandleMessage(xmResourceOpen). m_ResourceUid is Guid.Empty after the resource closes.
        /// </summary>
        void IAstm1381Callback.SendToDevice(eAstmControlChar val_)
        {
            WriteDataToConnector(m_ResourceUid, val_);
        }

        void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_)
        {
            WriteDataToConnector(m_ResourceUid, frameUid_, pb_);
        }
        #endregion

        #region xTranslatorBase methods
        /// <summary>
        /// Called on xmRun and after a temporary transport failure. The connector answers with
        /// xmResourceOpen.
        /// </summary>
        private void ConnectToResource()
        {

            //transition from failed to opening resource
            LinkState = eLinkState.OPENRESOURCE;
            //try to open the resource
            m_Connector.Post(new xmOpenResource(this.ModuleUid));
        }

        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Connected");

            // The resource id stored here is the target of both SendToDevice callbacks.
            m_ResourceUid = xm_.ResourceUid;

            // Both worker threads check for CONNECTED before queuing or sending anything.
            LinkState = eLinkState.CONNECTED;

            //start link negotiation
            m_AstmImpl.AstmLinkState = eAstmLinkState.CONNECTED;

        }

        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");

            // Clearing the id and LinkState stops the worker threads from sending until the
            // resource reopens.
            m_ResourceUid = Guid.Empty;
            LinkState = eLinkState.NOT_CONNECTED;
        }

        private void HandleMessage(xmDataAvailable xm_)
        {
            // Raw connector bytes are handed to the ASTM layer for framing.
            m_AstmImpl.HandleNewData(xm_.Data);
        }

        private void HandleMessage(xmError xm_)
        {
            // Non-transport errors are forwarded to the parent unchanged. A temporary failure
            // resets both link states and reopens the resource at once. A generic disconnect
            // resets the states and reports an error for the in-flight entry. Other transport
            // errors fall through the switch with no action.
            xmTransportError _txError = xm_ as xmTransportError;

            if (_txError == null)
            {
                PostToParent(xm_);
            }
            else
            {
                switch (_txError.TransportError)
                {
                    case eTransportError.TEMPORARY_FAILURE:
                        {
                            LinkState = eLinkState.NOT_CONNECTED;
                            m_AstmImpl.AstmLinkState = eAstmLinkState.NOT_CONNECTED;

                            // try to reconnect
                            ConnectToResource();
                        }
                        break;
                    case eTransportError.GENERIC_DISCONNECT:
                        {
                            LinkState = eLinkState.NOT_CONNECTED;
                            m_AstmImpl.AstmLinkState = eAstmLinkState.NOT_CONNECTED;

                            // Only vmMsg is cleared. The entry stays at the head of
                            // m_DeviceMsgQue, so DownloadProc sends it again once the link is
                            // CONNECTED.
                            if (vmMsg.Value != null)
                            {
                                SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.ERROR, "Access II disconnected preventing an upload or order " + xm_.Message + " prineTia will attempt to reconnect and send this message", kvErrorCode.NONE, null);
                              
                            }
                            vmMsg.Value = null;
                        }
                        break;
                }
            }
        }

        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The dynamic cast dispatches to the HandleMessage overload that matches the runtime
            // type of the message.
            HandleMessage((dynamic)xm_);
        }


        private void HandleMessage(xmRun xm_)
        {
            ConnectToResource();

        }

        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            // Answers with this module's id, name and description, reported as an analyzer.
            xmDeviceInfoAvailable _xm = new xmDeviceInfoAvailable(ModuleUid);
            _xm.DevInfo = new DeviceInfo()
            {
                DeviceUid = this.ModuleUid,
                DeviceType = kvDeviceType.ANALYZER,
                DeviceName = this.ModuleName,
                DeviceDesc = m_module.description
            };
            PostToParent(_xm);
        }
        #endregion

        //Routed ASTM Message
        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            // Only xwmOrder payloads are handled; other routed messages are ignored.
            if (xm_.xwmMessage is xwmOrder)
            {
                xwmOrder order = xm_.xwmMessage as xwmOrder;
                //Translate the contents of the Binary Blob to a storage container  
                PacketBuffer pb = new PacketBuffer(order.BinaryBlob, false);
                xAstmStorage astmStorage = new xAstmStorage();
                // If deserialization fails, the error is logged and the order is dropped.
                if (!astmStorage.Deserialize(pb, true))
                {
                    m_log.Error("Unable to deserilize ASTM from " + order.GetType() + ", " + order.MessageUid);
                    return;
                }

                // The entry keeps the order's MessageUid, so OnAstmMessageSent can report status
                // for it and remove it from the buffer.
                xAstmQueueEntry entry = new xAstmQueueEntry
                {
                    ContainerXwmType = order.GetType().AssemblyQualifiedName,
                    MessageUid = order.MessageUid,
                    Storage = astmStorage
                };

                // QueryBased only buffers the order until the instrument queries for its specimen.
                // Auto and Manual act the same here: the order is buffered and queued. UploadOnly
                // logs the order and drops it, and any other value drops it silently.
                switch (m_params["download_type"])
                {
                    case "QueryBased":
                        {
                            // To manage Astm Messages on the instrument
                            // Store this incoming message in a list until we get a query message for it
                            m_RoutedMsgBuffer.Add(entry);
                            break;
                        }
                    case "Auto":
                        {
                            // Store this incoming message in a list
                            m_RoutedMsgBuffer.Add(entry);
                            // Add message to the queue for the instrument
                            m_DeviceMsgQue.Add(entry);
                            break;
                        }
                    case "Manual":
                        {
                            //User based download operation

                            // Store this incoming message in a list
                            m_RoutedMsgBuffer.Add(entry);
                            // Add message to the queue for the instrument
                            m_DeviceMsgQue.Add(entry);
                            break;
                        }
                    case "UploadOnly":
                        {
                            m_log.Debug("Order received for an Upload Only Instrument");
                            break;
                        }
                    default:
                        return;
                }
            }
        }

        /// <summary>Handles the processing queue for the downloading to the instrument in a separate Thread</summary>
        private void ProcessDeviceQue()
        {
            // Peek leaves the entry at the head. It is removed only by OnAstmMessageSent or
            // OnAstmMessageFail.
            xAstmQueueEntry next = m_DeviceMsgQue.Peek();
            if (next == null) return;

            // While vmMsg is set, DownloadProc will not call this method again.
            vmMsg.Value = next;
            // The container type separates orders and not-found replies, typed xwmOrder, from
            // polling queries, typed xAstmQueueEntry.
            if (next.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName)
            {
                m_log.Debug4("Downloading Order"); 
                //Print out the info
                PacketBuffer testPB = new PacketBuffer();
                next.Storage.Serialize(testPB);
                m_log.Debug4(testPB.GetRangeCopyAsString(0, testPB.Length));

                xAstmStorage storage = new xAstmStorage();
                // The outgoing header is rebuilt with a fixed sender id and version and the
                // current time, not the routed header.
                storage.Header = new xAstmHeader(storage)
                {
                    f05_SenderId = new List<string>{
                        "zalnoRel"
                    },
                    f13_Version = "1394-97",
                    f14_Timestamp = DateTime.Now
                };
                // The code is copied first, so an entry without patients keeps its own code; each
                // patient processed below overwrites it with N.
                storage.Terminator.f03_TerminationCode = next.Storage.Terminator.f03_TerminationCode;    // L|1|I when no order was found
                //Len 30 max
                foreach (xAstmPatient patient in next.Storage.Header.Patients)
                {
                    string name = patient.f06_Patient.c01_LastName + ", " + patient.f06_Patient.c02_FirstName;
                    // The name is sent as "Last, First". Over 30 characters it is cut to its first
                    // 29; for example, a 35-character name becomes 29 characters.
                    if (name.Length > 30)
                    {
                        name = name.Substring(0, 29);
                    }

                    string sex = string.Empty;
                    // use_sex defaults to true; otherwise the sex field is sent empty.
                    if (m_params.ParamBool("use_sex", "true"))
                    {
                        sex = patient.f09_Sex;
                    }

                    xAstmPatient tmpPatient = new xAstmPatient(storage)
                    {
                        f02_SequenceNr = patient.f02_SequenceNr,
                        f03_PracticeId = patient.f03_PracticeId,
                        f06_Patient = new xAstmPatientInfo(storage)
                        {
                            c01_LastName = name
                        },
                        f08_DOB = patient.f08_DOB,
                        f09_Sex = sex,
                        f26_Location = ""
                    };
                    // DOB is formatted as yyyyMMdd for this instrument.
                    tmpPatient.FormatDateTime_f08 = "yyyyMMdd";
                    storage.Header.Patients.Add(tmpPatient);
                    foreach (xAstmOrder order in patient.Orders)
                    {
                        //Map the specimen type
                        string tmpSpecType = string.Empty;
                        // Reverses the mapping done in OnAstmMessageReceived; any other code
                        // becomes an empty string.
                        switch (order.f16_SpecimenDescriptor.c01_SpecimenType)
                        {
                            case "SRM":
                                tmpSpecType = "Serum";
                                break;
                            case "PLA":
                                tmpSpecType = "Plasma";
                                break;
                            case "URN":
                                tmpSpecType = "Urine";
                                break;
                            case "CSF":
                                tmpSpecType = "CSF";
                                break;
                        }
                        xAstmOrder tmpOrder = new xAstmOrder(storage)
                        {
                            f02_SequenceNr = order.f02_SequenceNr,
                            f03_SpecimenIds = order.f03_SpecimenIds,
                            f05_TestIds = order.f05_TestIds,
                            f08_SpecimenCollectionTimestamp = order.f08_SpecimenCollectionTimestamp,
                            f16_SpecimenDescriptor = new xAstmSpecimenInfo(storage)
                            {
                                c01_SpecimenType = tmpSpecType
                            }
                        };
                        tmpPatient.Orders.Add(tmpOrder);
                    }
                    // Set once per patient, so any entry with at least one patient ends with
                    // termination code N.
                    storage.Terminator.f03_TerminationCode = "N";
                }
                // The result of the send comes back through OnAstmMessageSent or
                // OnAstmMessageFail.
                m_AstmImpl.QueMessageToDevice(storage);
            }
            else if (next.ContainerXwmType == typeof(xAstmQueueEntry).AssemblyQualifiedName)
            {
                vmQueMsg.Value = true;
                m_log.Debug4("Sending Query");
                PacketBuffer testPB = new PacketBuffer();
                next.Storage.Serialize(testPB);
                m_log.Debug4(testPB.GetRangeCopyAsString(0, testPB.Length));
                m_AstmImpl.QueMessageToDevice(next.Storage);
            }


        }



        /// <summary>
        /// Runs until the exit event is set; WaitOne returns true on that signal and the loop
        /// breaks. For example, download_period 120 gives waits of 120000 ms between checks.
        /// </summary>
        private void DownloadProc(ManualResetEvent exitEvent_)
        {
            while (true)
            {
                //wait for timeout or exit signal
                if (exitEvent_.WaitOne(m_downloadTimeout * 1000)) break;

                // A send starts only when connected, the queue is non-empty and nothing is in
                // flight, so at most one entry starts per period.
                if (this.LinkState == eLinkState.CONNECTED)
                {
                    //Checks if there are messages in the queue
                    if (!m_DeviceMsgQue.isEmpty)
                    {
                        //Checks the flag, if the message is not being sent, then it will start processing it.
                        if (vmMsg.Value == null)
                        {
                            ProcessDeviceQue();
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Same loop shape as DownloadProc, with a wait of at least 300000 ms because
        /// m_queryTimeout is raised to at least 300.
        /// </summary>
        private void ResultProc(ManualResetEvent exitEvent_)
        {
            while (true)
            {
                //wait for timeout or exit signal
                if (exitEvent_.WaitOne(m_queryTimeout * 1000)) break;

                    if (this.LinkState == eLinkState.CONNECTED)
                    {
                        // vmQueMsg is set only once ProcessDeviceQue sends the query, not when it
                        // is queued here.
                        if (vmQueMsg.Value == false)
                        {

                            xAstmStorage aStorage = new xAstmStorage();
                            xAstmQuery xQuery = new xAstmQuery(aStorage);
                            xAstmHeader xHeader = new xAstmHeader(aStorage);
                            aStorage.Header = xHeader;

                            xHeader.Queries.Add(xQuery);
                            xQuery.f02_SequenceNr = 1;
                            // The query asks for all patients and all tests.
                            xQuery.f03_StartingRangeId.c01_PatientId = "ALL";
                            xQuery.f05_TestIds.Add(new xAstmTestInfo(aStorage) { c01_TestId = "ALL" });
                            // The default range starts at 00:01 five days back and ends now. For
                            // example, at 15:00 on the 10th the range starts at 00:01 on the 5th.
                            TimeSpan ts = new TimeSpan(0, 1, 0);
                            prineTia.Framework.xAstmQuery xastmQuery = xQuery;
                            DateTime now = DateTime.Now.AddDays(-5);
                            xastmQuery.f07_BeginningRequestTimeStamp = now.Date + ts;
                            xQuery.f08_EndingRequestTimeStamp = DateTime.Now;


                            //Use the last received time stamp as the beginning
                            if (m_ResultsReceivedQue.Count > 0)
                            {
                                // With results recorded, the range starts one second after the
                                // stored timestamp; for example 09:30:00 becomes 09:30:01.
                                PictusQueEntry peekEntry = m_ResultsReceivedQue.Peek();
                                xastmQuery.f07_BeginningRequestTimeStamp = peekEntry.Timestamp.AddSeconds(1);
                            }

                            // Typed as xAstmQueueEntry so ProcessDeviceQue takes the query path.
                            // Its empty MessageUid keeps it out of status reporting.
                            xAstmQueueEntry astmEntry = new xAstmQueueEntry
                            {
                                ContainerXwmType = typeof(xAstmQueueEntry).AssemblyQualifiedName,
                                MessageUid = Guid.Empty,
                                Storage = aStorage
                            };



                            m_log.Debug4("Preparing Query");
                            PacketBuffer testPB = new PacketBuffer();
                            aStorage.Serialize(testPB);
                            m_log.Debug4(testPB.GetRangeCopyAsString(0, testPB.Length));

                            //add it to the que to send to the device
                            m_DeviceMsgQue.Add(astmEntry);

                        }
                    }
            }
        }
        /// <summary>Startup code specific to QuaritoPictus400</summary>
        public QuaritoPictus400(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
            // Create a FileIO buffer for Messaging
            this.m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDbBase<ConfigDb>.Instance.DatabaseDir, this.ModuleName + "-queue.db"));
            // Both lists persist under DatabaseDir in files named after the module: one holds
            // routed orders and the other holds recorded result timestamps.
            this.m_ResultsReceivedQue = new DiskBackedSyncList<PictusQueEntry>(m_log, Path.Combine(ConfigDbBase<ConfigDb>.Instance.DatabaseDir, this.ModuleName + "-rque.db"));

        }
        /// <summary>Performs any initialization the class requires<br/>
        /// This can be called after a state change to refresh configuration data </summary>
        protected override void InitializeTranslator() //virtual
        {
            //read the file IO queues
            m_RoutedMsgBuffer.ReadFromDisk();
            // Both lists are read back before anything uses them, so buffered orders and the last
            // result timestamp survive a restart.
            m_ResultsReceivedQue.ReadFromDisk();

            // The ASTM layer gets this object as its callback for logging, sending and the message
            // events.
            this.m_AstmImpl.Initialize(this);
            // On query-timer expiry, vmQueMsg is cleared. The period is set to 10 before Init.
            this.m_TimerBox.Wait4QueryResponse += new EventHandler<EventArgs>(m_TimerBox_Wait4QueryResponse);
            this.m_TimerBox.timeout_Period = 10;
            this.m_TimerBox.Init();

            string downloadType = m_params["download_type"];
            // Outside QueryBased, orders still buffered from disk are queued again, since only a
            // confirmed send removes them from the buffer.
            if (downloadType != "QueryBased")
            {

                List<xAstmQueueEntry> entries = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName);
                foreach (xAstmQueueEntry entry in entries)
                {
                    m_DeviceMsgQue.Add(entry);
                }
            }

            // Defaults to 300 and is raised to 300 if lower; for example, 60 becomes 300.
            m_queryTimeout = (int)m_params.ParamInt("polling_period", "300");

            //Set results query to at least 5 mins
            if (m_queryTimeout < 300) m_queryTimeout = 300;

            m_downloadTimeout = (int)m_params.ParamInt("download_period", "120");

            // Both flags start clear, so the first download and the first query can proceed.
            vmMsg.Value = null;
            //ready to go
            vmQueMsg.Value = false;

            // These routes, besides the data server, receive every xwmResults posted.
            m_Routes = ConfigDbBase<ConfigDb>.Instance.GetDestinationRoutesFor(ModuleName);
            m_log.Debug4("Found " + m_Routes.Count + " Routes");
            foreach(xModule module in m_Routes)
            {
                m_log.Debug4(module.module_name);
            }
            // create the thread
            m_ThreadResults = ThreadProcImpl.CreateThread(ResultProc);
            // The worker threads are created last because both read the timeouts and flags set
            // above.
            m_ThreadDownload = ThreadProcImpl.CreateThread(DownloadProc);


        }
        /// <summary>
        /// LinkState becomes CLOSING_RESOURCE first. Each thread is stopped and waited for without
        /// a time limit (-1) before the ASTM layer is destroyed. The finally block leaves LinkState
        /// NOT_CONNECTED even if a step throws.
        /// </summary>
        protected override void DestroyTranslator() //virtual
        {
            try
            {
                LinkState = eLinkState.CLOSING_RESOURCE;

                //stop the thread first
                if (m_ThreadResults != null)
                {
                    m_ThreadResults.Stop();
                    m_ThreadResults.WaitForExit(-1);
                }
                if (m_ThreadDownload != null)
                {
                    m_ThreadDownload.Stop();
                    m_ThreadDownload.WaitForExit(-1);
                }
                m_AstmImpl.Destroy();
            }
            finally
            {
                LinkState = eLinkState.NOT_CONNECTED;
            }
        }

        private void m_TimerBox_Wait4QueryResponse(object sender, EventArgs e)
        {
            // A query left without a reply until the timer fires counts as over, so ResultProc can
            // poll again.
            vmQueMsg.Value = false;
        }

    }





}
