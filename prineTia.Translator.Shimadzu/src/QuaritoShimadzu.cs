/*
 * Bridges an instrument link and the parent messaging framework. Bytes from the connector are
 * buffered and fed through the control-character state machine in getFrame. That state machine
 * acknowledges ENQ, answers frames not starting with "MSH" with a matching queued order, and hands
 * back frames starting with "MSH" as results. Orders routed in from the server are deserialized to
 * ASTM and held in a disk-backed list until a query picks them. ProcessDeviceQue sends the picked
 * order as HL7 and arms a timer; if that timer expires with no NAK seen, the download counts as
 * successful. Result frames go to a second disk-backed queue, which a background thread polls,
 * converts from HL7 to ASTM per patient and posts to the parent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.ComponentModel.Design;
using prineTia.Framework;

namespace prineTia.Translator.Shimadzu
{
    /// <summary>
    /// Download names the single timer, armed after an order reply is written to the instrument and
    /// stopped early when a NAK arrives.
    /// </summary>
    public enum eShimadzuTimer
    {
        None,
        Download
    }

    public class QuaritoShimadzu : xTranslatorBase
    {

        /// <summary>
        /// getFrame moves Idle to Ready on ENQ, Ready to Complete when an MSH frame is extracted,
        /// and back to Idle on EOT; HandleMessage(xmDataAvailable) returns Complete to Ready after
        /// queueing the frame.
        /// </summary>
        public enum eDataState
        {
            None,
            Idle,
            Ready,
            Receiving,
            Complete
        }

        // List of routed messages
        private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;
        // List of Successfully processed results, errors and notifications
        private DiskBackedSyncList<Shimadzu_QueEntry> m_ResultQueue;

        /// <summary>
        /// Accumulates raw connector bytes across reads until getFrame finds a whole frame; every
        /// access goes through its SyncRoot lock.
        /// </summary>
        private PacketBuffer Buffer = new PacketBuffer();
        private eDataState m_DataState = eDataState.Idle;
        private PacketBuffer m_pb = new PacketBuffer();
        /// <summary>
        /// Holds the order most recently written to the instrument, so the NAK branch or the timer
        /// handler can report its outcome and drop it from the routed list.
        /// </summary>
        private VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();
        /// <summary>
        /// Set when the connector reports the resource open and reset to Guid.Empty on close; every
        /// write to the instrument is addressed with it.
        /// </summary>
        private Guid m_ResourceUid = Guid.Empty;
        quaritoShimadzu_TimerBox m_TimerBox = new quaritoShimadzu_TimerBox();
        ThreadProcImpl m_ThreadProcessResult;

        /// <summary>
        /// Consumes buffered bytes and returns a result frame only when an MSH frame is found in
        /// the Ready state, otherwise null. EOT and NAK are checked before the state, so they act
        /// in any state.
        /// </summary>
        private PacketBuffer getFrame()
        {
            lock (Buffer.SyncRoot)
            {
                var posNakSend = Buffer.GetPatternPosition((byte)eAstmControlChar.EOT);

                // Received an EOT (end of transmission)
                if (posNakSend != -1)
                {
                    // Only the first byte is dropped here, whatever position the EOT was found at.
                    Buffer.RemoveRange(0, 1);
                    WriteDataToConnector(m_ResourceUid, eAstmControlChar.ACK);
                    m_DataState = eDataState.Idle;
                    return null;
                }

                var posNak = Buffer.GetPatternPosition((byte)eAstmControlChar.NAK);

                // A NAK means the instrument refused the order reply just sent, so the pending
                // order is reported as rejected instead of waiting for the timer to call it
                // successful.
                if (posNak != -1)
                {
                    // Stop waiting for the response
                    m_TimerBox.StopTimer(eShimadzuTimer.Download);

                    // Clear the message 
                    if (vmMsg.Value != null)
                    {
                        if (vmMsg.Value.MessageUid != Guid.Empty)
                        {
                            SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.E_COMMAND_REJECTED, "Download Rejected by Instrument"); 
                            m_RoutedMsgBuffer.Remove(vmMsg.Value);
                        }
                        vmMsg.Value = null;
                    }

                    Buffer.RemoveRange(0, 1);
                    return null;
                }


                // Received ENQ, acknowledge and wait for data
                if (m_DataState == eDataState.Idle)
                {
                    int posString = Buffer.GetPatternPosition((byte)eAstmControlChar.ENQ);
                    if (posString < 0) return null;

                    WriteDataToConnector(m_ResourceUid, eAstmControlChar.ACK);
                    m_DataState = eDataState.Ready;
                    Buffer.Clear();
                    return null;
                }
                if (m_DataState == eDataState.Ready)
                {
                    // ETX Mark the end of a frame. Looking for ETX(End of message)
                    int posString = Buffer.GetPatternPosition((byte)eAstmControlChar.ETX);
                    // Waits for more data until an ETX has arrived; the STX check below then
                    // guards against a frame whose start was lost.
                    if (posString < 0) return null;

                    int posStart = Buffer.GetPatternPosition((byte)eAstmControlChar.STX);
                    if (posStart < 0)
                    {
                        m_log.Error("Received an ETX with no starting STX");
                        Buffer.Clear();
                        return null;
                    }

                    // Frames whose first three characters after STX are not "MSH" are treated as
                    // queries and answered with a queued order. MSH frames fall to the else branch
                    // as results.
                    if (Buffer.GetRangeCopyAsString(posStart + 1, 3) != "MSH")
                    {
                        posString = Buffer.GetPatternPosition((byte)eAstmControlChar.CR);
                        // With STX at position 0 and the first CR at 20, this reads 19 characters
                        // starting at 1, i.e. the text between STX and that CR.
                        var HL7Result = Buffer.GetRangeCopyAsString(posStart + 1, posString - 1);
                        var tmq = xAstmUtil.makeQueue(HL7Result, m_RoutedMsgBuffer);
                        if (tmq != null)
                        {
                            ProcessDeviceQue(tmq);
                        }
                        else
                        {
                            // When makeQueue yields no entry, the query is refused with NAK.
                            WriteDataToConnector(m_ResourceUid, eAstmControlChar.NAK);
                        }

                        Buffer.Clear();
                        // State stays Ready so the instrument can send another frame in the same
                        // session without a new ENQ.
                        m_DataState = eDataState.Ready;
                        return null;
                    }
                    else
                    {
                        WriteDataToConnector(m_ResourceUid, eAstmControlChar.ACK);
                        // Start of frame written to port, Discard Received portion
                        var p = new PacketBuffer();
                        // Copies the bytes after STX into a fresh buffer that the caller queues;
                        // Complete tells HandleMessage(xmDataAvailable) to take it.
                        p.Write(Buffer, posStart + 1, Buffer.Length - 2);
                        Buffer.Clear();
                        m_DataState = eDataState.Complete;
                        return p;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Converts a queued ASTM order entry into an HL7 ORU^R01 message, wraps it in STX/ETX, and
        /// writes it after a configurable delay. Records it in vmMsg first so a NAK or timeout can
        /// settle its status.
        /// </summary>
        private void ProcessDeviceQue(xAstmQueueEntry msg)
        {
            vmMsg.Value = msg;

            xHL7Storage store = new xHL7Storage();
            store.RecordDelimiter1 = (char)eAstmControlChar.VT;
            store.DateTimeFormat = "yyyyMMddHHmm";

            xHL7Header h = new xHL7Header(store)
            {
                f03_SendingApplication = new xHL7DH(store)
                {
                    NameSpaceID = "DemoLab-LIS"
                },
                f07_Timestamp = msg.Storage.Header.f14_Timestamp,
                f09_MessageType = "ORU^R01",
                f11_ProcessingId = "P",
                f12_VersionId = "2.3",
                f15_AcceptAckType = "",
                f16_ApplicationAckType = ""
            };

            store.Header = h;

            // Each ASTM patient becomes an HL7 patient. Only the first specimen id and the first
            // test code of each order are carried into the HL7 order.
            foreach (var p in msg.Storage.Header.Patients)
            {
                xHL7Patient patient = new xHL7Patient(store)
                {
                    f01_SequenceNr = p.f02_SequenceNr,
                    f02_PatientIdExternal = p.f03_PracticeId,
                    f05_Patient = new xHL7PatientInfo(store)
                    {
                        c01_LastName = p.f06_Patient.c01_LastName,
                        c02_FirstName = p.f06_Patient.c02_FirstName,
                        c03_Initial = p.f06_Patient.c03_Initial
                    },
                    f07_DOB = p.f08_DOB,
                    f08_sex = p.f09_Sex,
                    TrimBlankFields = false
                };

                store.Header.Patients.Add(patient);

                foreach (var o in p.Orders)
                {
                    xHL7ObservationRequest order = new xHL7ObservationRequest(store)
                    {
                        f01_SequenceNr = o.f02_SequenceNr,
                        f02_PlacerOrderNumber = o.f03_SpecimenIds[0],
                        f04_TestId = new xHL7TestInfo(store) { c02_TestName = o.f05_TestIds[0].c04_TestCode },
                        f07_CollectedTimeStamp = o.f08_SpecimenCollectionTimestamp
                    };

                    patient.OBR.Add(order);
                }
            }

            PacketBuffer data = new PacketBuffer();
            // serialize header and patient (this should be written to device also.
            store.Serialize(data);

            PacketBuffer sendPack = new PacketBuffer();
            sendPack.Write((byte)eAstmControlChar.STX);
            sendPack.Write(data, 0, data.Length);
            sendPack.Write((byte)eAstmControlChar.ETX);

            // Shimadzu query machines has a strange handshake in which the order response has to be delayed 
            // otherwise the machine gets confused and replies with a NAK. The delay is read from
            // ack_delay in the config file with an arbitrary value in milliseconds;
            // if the value is not specified, default value is 50 ms.
            int iTmp = 50;
            // A missing ack_delay keeps 50; a value that fails to parse falls back to 500, not 50.
            if (m_params.ContainsKey("ack_delay"))
            {
                var val = m_params["ack_delay"];
                if (!int.TryParse(val, out iTmp)) iTmp = 500; // Set a default value if erro
                
            }
            // Blocks the calling thread for the delay, which is the connector message thread
            // handling the incoming data.
            Thread.Sleep(iTmp);
            m_log.Debug("Sending Order Response to Shimadzu Query request\n" + data.ToString());
            WriteDataToConnector(m_ResourceUid, sendPack);
            
            // Start the timer, expecting an ACK will follow immediately if not it will timeput
            m_TimerBox.StartTimer(eShimadzuTimer.Download);
        }

        void ConnectToResource()
        {
            LinkState = eLinkState.Opening;
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Resource open: {0}", xm_.ResourceUid);
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.Listening;
        }

        /// <summary>
        /// Clearing m_ResourceUid here leaves later writes addressed to no resource until the next
        /// xmResourceOpen.
        /// </summary>
        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Resource closed: {0}", xm_.ResourceUid);
            LinkState = eLinkState.Uninitialized;
            m_ResourceUid = Guid.Empty;
        }

        private void HandleMessage(xmDataAvailable xm_)
        {
            // Monitor locks are re-entrant, so getFrame can take the same SyncRoot again while
            // this lock is held.
            lock (Buffer.SyncRoot)
            {
                Buffer.Write(xm_.Data, 0, xm_.Data.Length);

                PacketBuffer pb = getFrame();
                if (m_DataState == eDataState.Complete)
                {
                    // Each extracted frame gets a new uid and the current time before it goes into
                    // the disk-backed result queue for ProcessResult.
                    Shimadzu_QueEntry entry = new Shimadzu_QueEntry
                    {
                        MessageUid = Guid.NewGuid(),
                        Timestamp = DateTime.Now,
                        Storage = pb
                    };

                    m_ResultQueue.Add(entry);
                    m_DataState = eDataState.Ready;
                }
            }
        }

        private void HandleMessage(xmError xm_)
        {
            if (xm_ is xmTransportError)
            {
                xmTransportError xm = xm_ as xmTransportError;

                // Only ResourceClosed is acted on: the link is reset and reopened. Other transport
                // errors are dropped, and non-transport errors are forwarded to the parent.
                switch(xm.TransportError)
                {
                    case eTransportError.ResourceClosed:
                        this.LinkState = eLinkState.Uninitialized;
                        this.ConnectToResource();
                        break;
                }
            }
            else
            {
                this.PostToParent(xm_);
            }
        }

        /// <summary>
        /// Returns one serialized ASTM storage per HL7 patient. Two patients give two buffers, each
        /// with a single patient numbered 1. Order numbers restart at 1 per patient and result
        /// numbers restart at 1 per order.
        /// </summary>
        private List<PacketBuffer> HL7toAstmResults(xHL7Storage storage_)
        {
            var ret = new List<PacketBuffer>();

            foreach (var p in storage_.Header.Patients)
            {
                var astm = new xAstmStorage();
                var h = new xAstmHeader(astm)
                {
                    f05_SenderId = new List<string>() { storage_.Header.f03_SendingApplication.NameSpaceID },
                    f12_ProcessingID = storage_.Header.f11_ProcessingId,
                    f14_Timestamp = storage_.Header.f07_Timestamp.LocalDateTime
                };

                astm.Header = h;

                var ap = new xAstmPatient(astm)
                {
                    f02_SequenceNr = 1,
                    f03_PracticeId = p.f02_PatientIdExternal,
                    f06_Patient = new xAstmPatientInfo(astm)
                    {
                        c01_LastName = p.f05_Patient.c01_LastName,
                        c02_FirstName = p.f05_Patient.c02_FirstName,
                        c03_Initial = p.f05_Patient.c03_Initial
                    },
                    f08_DOB = p.f07_DOB.LocalDateTime,
                    f09_Sex = p.f08_sex
                };

                astm.Header.Patients.Add(ap);

                int orderSeq = 1;

                foreach (var o in p.OBR)
                {
                    xAstmOrder ao = new xAstmOrder(astm)
                    {
                        f02_SequenceNr = orderSeq++,
                        f03_SpecimenIds = new List<string>() { o.f02_PlacerOrderNumber },
                        f05_TestIds = new xAstmSerializableList<xAstmTestInfo>
                        {
                            new xAstmTestInfo(astm)
                            {
                                // The HL7 test name is used for both the ASTM test code and test
                                // name.
                                c04_TestCode = o.f04_TestId.c02_TestName,
                                c02_TestName = o.f04_TestId.c02_TestName
                            }
                        },
                        f08_SpecimenCollectionTimestamp = o.f07_CollectedTimeStamp.LocalDateTime
                    };

                    ap.Orders.Add(ao);

                    int resultSeq = 1;

                    foreach (var r in o.OBX)
                    {
                        xAstmResult ar = new xAstmResult(astm)
                        {
                            f02_SequenceNr = resultSeq++,
                            f03_TestIds = new xAstmSerializableList<xAstmTestInfo> {
                                new xAstmTestInfo(astm) {
                                    c04_TestCode = r.f03_TestIds.c02_TestName,
                                    c02_TestName = r.f03_TestIds.c02_TestName
                                }
                            },
                            f04_ResulValues = new List<string>() { r.f05_ResultValues },
                            f05_Units = r.f06_Units.c02_Text,
                            f11_PerformingTech = r.f16_ObserverId.c03_FirstName,
                            f13_CompletedTimestamp = r.f14_ObservationTimestamp.LocalDateTime
                        };

                        ao.Results.Add(ar);
                    }
                }

                var pb = new PacketBuffer();
                astm.Serialize(pb);

                ret.Add(pb);
            }

            return ret;
        }

        /// <summary>
        /// Runs on its own thread, checking the exit event once a second and processing at most one
        /// queued result per pass. A frame that fails to deserialize is logged and the loop moves
        /// on.
        /// </summary>
        void ProcessResult(ManualResetEvent exitEvent_)
        {
            while(true)
            {
                if (exitEvent_.WaitOne(1000))
                {
                    break;
                }
                else if(m_ResultQueue.isEmpty == false)
                {
                    var entry = m_ResultQueue.Next();
                    xHL7Storage store = new xHL7Storage() 
                    {
                        RecordDelimiter = (char)eAstmControlChar.VT
                    };
                    store.DateTimeFormat = "yyyyMMddHHmm";
                    if (store.Deserialize(entry.Storage, fReadChildren_: true) == false)
                    {
                        m_log.Error("Unable to deserialize HL7 result frame " + entry.MessageUid);
                        continue;
                    }

                    // Each patient in the frame is posted as its own results message to the data
                    // server.
                    var pbl = HL7toAstmResults(store);
                    foreach(var pb in pbl)
                    {
                        var msg = new xwmResults()
                        {
                            SendingEntityUidType = kvKey.K_MODULE,
                            SendingEntityUid = ConfigDbBase<ConfigDb>.Instance.EngineUid,
                            RecipientEntityUidType = kvKey.K_QUARITO,
                            RecipientEntityUid = Guid.Empty,
                            SourceDeviceUid = ModuleUid,
                            BlobType = kvKey.D_BLOB_TYPE_ASTM_STORAGE_RESULTS_V1_0_0,
                            BinaryBlob = pb.GetRangeCopy(0, pb.Length)
                        };

                        PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDbBase<ConfigDb>.Instance.QuaritoDataServerUid, msg));
                    }
                }
            }
        }
               
        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The dynamic cast makes the runtime pick the HandleMessage overload that matches the
            // message's actual type.
            HandleMessage((dynamic)xm_);
        }

        #region Handle Messages

        private void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }

        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            var di = new xmDeviceInfoAvailable(ModuleUid)
            {
                DevInfo = new DeviceInfo()
                {
                    DeviceUid = ModuleUid,

                    DeviceType = kvDeviceType.INPUT_OUTPUT,
                    DeviceName = ModuleName,
                    DeviceDesc = m_module.description
                }
            };
            PostToParent(di);
        }

        // Orders routed from the QUARITO are queued until the instrument queries for them
        void HandleMessage(xmRoutedWireMessage xm_)
        {
            // Only xwmOrder payloads are kept, and only if the ASTM blob deserializes. They wait
            // in the disk-backed list until an instrument query is matched against it.
            if (xm_.xwmMessage is xwmOrder)
            {
                var wm = xm_.xwmMessage as xwmOrder;
                var pb = new PacketBuffer(wm.BinaryBlob, false);
                var astm = new xAstmStorage();
                if (astm.Deserialize(pb, fReadChildren_: true) == false)
                {
                    m_log.Error("Unable to deserilize ASTM from " + wm.GetType() + ", " + wm.MessageUid);
                    return;
                }

                var entry = new xAstmQueueEntry()
                {
                    ContainerXwmType = wm.GetType().AssemblyQualifiedName,
                    MessageUid = wm.MessageUid,
                    Storage = astm
                };

                m_RoutedMsgBuffer.Add(entry);
            }
        }
        #endregion

        public QuaritoShimadzu(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
            // Both lists persist in the configured database directory under the module name:
            // "-queue.db" holds routed orders and "-Rqueue.db" holds received results.
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDbBase<ConfigDb>.Instance.DatabaseDir, ModuleName + "-queue.db"));
            m_ResultQueue = new DiskBackedSyncList<Shimadzu_QueEntry>(m_log, Path.Combine(ConfigDbBase<ConfigDb>.Instance.DatabaseDir, ModuleName + "-Rqueue.db"));

        }

        protected override void InitializeTranslator()
        {
            // Reloads entries persisted before a restart; the in-flight order is cleared, so no
            // order is awaiting an outcome.
            m_RoutedMsgBuffer.ReadFromDisk();
            m_ResultQueue.ReadFromDisk();
            vmMsg.Value = null;

            // The handler must be attached before Init, because Init passes the event's current
            // delegate to CreateTimer, and later subscriptions would not reach the timer.
            m_TimerBox.Wait4NakResponse += m_TimerBox_Wait4NakResponse;
            m_TimerBox.timeout_Period = 1;
            m_TimerBox.Init();

            m_ThreadProcessResult = ThreadProcImpl.CreateThread(ProcessResult);

        }

        protected override void DestroyTranslator()
        {
            try
            {
                // The result thread is stopped and joined before the link state changes; finally
                // leaves the state Uninitialized even if stopping throws.
                if(m_ThreadProcessResult != null)
                {
                    m_ThreadProcessResult.Stop();
                    m_ThreadProcessResult.WaitForExit();
                }

                LinkState = eLinkState.CLOSING;
            }
            finally
            {
                LinkState = eLinkState.Uninitialized;
            }
        }

        /// <summary>
        /// Runs when the Download timer expires. Since no NAK stopped it first, the pending order
        /// is reported OK and removed from the routed list; entries without a uid are simply
        /// cleared.
        /// </summary>
        private void m_TimerBox_Wait4NakResponse(object sender, EventArgs e)
        {
            if (vmMsg.Value != null)
            {
                if (vmMsg.Value.MessageUid != Guid.Empty)
                {
                    SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.OK, "Download Successful");
                    m_RoutedMsgBuffer.Remove(vmMsg.Value);
                }
                vmMsg.Value = null;
            }
        }
    }

}
