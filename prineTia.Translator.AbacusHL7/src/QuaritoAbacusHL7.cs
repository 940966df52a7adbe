/*
 * A translator that takes HL7 from a device connection and forwards the results to the data server
 * as ASTM. xmRun opens the resource, and xmResourceOpen stores its uid. Each xmDataAvailable adds
 * bytes to a shared Buffer under Buffer.SyncRoot, and getFrame cuts out frames that end with 0x1c
 * 0x0d. For every complete frame an HL7 ACK is written back and the frame is added to a
 * disk-backed queue. A worker thread started in InitializeTranslator checks that queue each
 * second. It turns each HL7 patient into one ASTM packet and routes it to the data server.
 */
using System;
using System.Collections.Generic;
using prineTia.Framework;
using System.Threading;
using System.IO;

namespace prineTia.Translator.AbacusHL7
{
    public class QuaritoAbacusHL7 : xTranslatorBase
    {
        /// <summary>
        /// Holds raw bytes from the connection across calls until a full frame has arrived. Every
        /// read and write of it happens under its SyncRoot.
        /// </summary>
        PacketBuffer Buffer = new PacketBuffer();
        List<string> lines = new List<string>();
        /// <summary>
        /// Backing field for m_DataState. A frame moves Idle to Receiving to Complete, and
        /// HandleMessage(xmDataAvailable) sets it back to Idle.
        /// </summary>
        private eDataState datastate_ = eDataState.Idle;

        private const int mshControlId = 9;
        private const int mshType = 8;
        private const int qrdSampleId = 8;

        public enum eDataState
        {
            None,
            Idle,
            Receiving,
            Complete
        }

        class eMindrayData
        {
            public const int eMsgType = 8;
            public const int eMsgSampleType = 15;
            public const int eControlTimeStamp = 6;
            public const int eControlName = 13;
            public const int eControlLot = 14;
            public const int eControlLevel = 17;
            public const int eControlTestID = 3;
            public const int eControlValue = 20;
        }

        /// <summary>
        /// Received frames are saved to disk here by the receive handler and read back by
        /// ProcessResult, so results survive a restart.
        /// </summary>
        private DiskBackedSyncList<Abacus_QueEntry> m_ResultQueue;
        PacketBuffer m_pb = new PacketBuffer();

        /// <summary>
        /// Stays Guid.Empty until xmResourceOpen arrives and again after xmResourceClosed. ACKs are
        /// written to whatever value it holds.
        /// </summary>
        Guid m_ResourceUid = Guid.Empty;

        ThreadProcImpl m_ThreadProcessResult;

        //********************* CONSTRUCTION / INITIALIZE / TERMINATE **********************
        public QuaritoAbacusHL7(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
            // The queue file is named after the module, such as "<ModuleName>-Rqueue.db" in the
            // config database directory, so each translator instance keeps its own file.
            this.m_ResultQueue = new DiskBackedSyncList<Abacus_QueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir,
                this.ModuleName + "-Rqueue.db"));
        }

        protected override void InitializeTranslator()
        {
            // Resets framing so no half-received frame is carried over from an earlier run.
            this.m_DataState = eDataState.Idle;

            // The queue is filled from disk before the worker thread exists, so the thread starts
            // against the restored entries.
            this.m_ResultQueue.ReadFromDisk();

            this.m_ThreadProcessResult = ThreadProcImpl.CreateThread(ProcessResult);
        }

        protected override void DestroyTranslator()
        {
            try
            {
                LinkState = eLinkState.Closing;
            }
            finally
            {
                // The finally block leaves the link NotConnected even if the switch to Closing
                // throws.
                LinkState = eLinkState.NotConnected;
            }
        }
        /// <summary>
        /// Returns at most one frame per call, or null when no complete frame is buffered yet. It
        /// locks Buffer.SyncRoot again, which is fine because the lock can be re-entered by the
        /// caller's thread. Example: for a buffer of "ab", 0x0b, "MSH|…", 0x1c, 0x0d, "x", the
        /// bytes "ab" are dropped and the end sequence is found at pos. The frame returned is 0x0b
        /// plus "MSH|…", with the start byte kept, and "x" stays in Buffer.
        /// </summary>
        PacketBuffer getFrame()
        {
            lock (Buffer.SyncRoot)
            {
                if (m_DataState == eDataState.Idle)
                {
                    //if start of new frame
                    int start = Buffer.GetPatternPosition(0x0b);
                    // A negative position means no start byte has arrived, so nothing is removed
                    // and the state stays Idle.
                    if (start < 0)
                    {
                        return null;
                    }
                    else if (start > 0)
                    {
                        Buffer.RemoveRange(0, start);
                    }
                    // Set before looking for the end, so a later call that brings the rest of the
                    // frame goes to the Receiving branch and does not look for a start byte again.
                    m_DataState = eDataState.Receiving;

                    byte[] endSeq = { 0x1c, 0x0d };
                    int pos = Buffer.GetPatternPosition(0, endSeq);
                    if (pos < 0)
                    {
                        return null;
                    }
                    else
                    {
                        // The two end bytes are removed first, so the bytes after pos are whatever
                        // followed the frame.
                        Buffer.RemoveRange(pos, 2);

                        PacketBuffer newFrame = new PacketBuffer();
                        newFrame.Write(Buffer, 0, pos);
                        m_log.Debug4("Clearing Buffer");
                        m_log.Debug4(Buffer.GetRangeCopyAsString(0, pos));
                        // Only the frame is removed. Any later frame that is already buffered
                        // waits for the next xmDataAvailable call.
                        Buffer.RemoveRange(0, pos);
                        m_DataState = eDataState.Complete;
                        return newFrame;

                    }

                }
                else if (m_DataState == eDataState.Receiving)
                {
                    byte[] endSeq = { 0x1c, 0x0d };
                    // The start byte is already at index 0 from the Idle branch, so the search
                    // starts at the beginning of the buffer.
                    int pos = Buffer.GetPatternPosition(0, endSeq);
                    if (pos < 0)
                    {
                        return null;
                    }
                    else
                    {
                        Buffer.RemoveRange(pos, 2);

                        PacketBuffer newFrame = new PacketBuffer();
                        newFrame.Write(Buffer, 0, pos);
                        m_log.Debug4("Clearing Buffer");
                        m_log.Debug4(Buffer.GetRangeCopyAsString(0, pos));
                        Buffer.RemoveRange(0, pos);
                        m_DataState = eDataState.Complete;
                        return newFrame;

                    }


                }
                // Reached in the Complete state, which only lasts until the caller sets the state
                // back to Idle.
                return null;
            }
        }

        /// <summary>
        /// Splits the buffer text into segments on carriage returns and fills lines with them. It
        /// skips the first byte, removes line feeds, and drops pieces shorter than three
        /// characters. For example, 0x0b + "MSH|^~\&amp;\r\nPID|1\r" gives "MSH|^~\&amp;" and
        /// "PID|1".
        /// </summary>
        void createList()
        {
            string details = Buffer.GetRangeCopyAsString(1, Buffer.Length - 1);
            string[] lineData = details.Split('\r');
            lines.Clear();
            foreach (string s in lineData)
            {
                string ss = s.Replace("\n", "");
                if (ss.Length >= 3)
                {
                    lines.Add(ss);
                }
            }

        }

        /// <summary>
        /// The link becomes Connected only when xmResourceOpen comes back for this request.
        /// </summary>
        private void ConnectToResource()
        {
            /** ESTABLSIH THE CONNECTION TO THE RESOURCE HERE **/
            LinkState = eLinkState.Connecting;
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Resource open: {0}", xm_.ResourceUid);
            m_ResourceUid = xm_.ResourceUid;
            this.LinkState = eLinkState.Connected;
            return;
        }

        void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Resource closed: {0}", xm_.ResourceUid);
            // Only the uid is cleared here. LinkState is not changed.
            m_ResourceUid = Guid.Empty;
        }

        void HandleMessage(xmDataAvailable xm_)
        {
            // The same lock that getFrame uses, so appending and framing happen as one step when
            // messages arrive at once.
            lock (Buffer.SyncRoot)
            {
                Buffer.Write(xm_.Data, 0, xm_.Data.Length);
                PacketBuffer frame = getFrame();
                // Complete is set only on the branches of getFrame that return a frame, so frame
                // is not null here.
                if (m_DataState == eDataState.Complete)
                {
                    m_DataState = eDataState.Idle;

                    Abacus_QueEntry qe = new Abacus_QueEntry();
                    qe.MessageUid = Guid.NewGuid();
                    qe.Timestamp = DateTime.Now;
                    qe.Storage = frame;

                    m_log.Debug4("Sending Ack Message");

                    xHL7Storage received = new xHL7Storage();
                    // The received message is parsed only so the ACK can use the same delimiters
                    // and message control id.
                    received.Deserialize(frame, true);

                    xHL7Storage ackStorage = new xHL7Storage();
                    xHL7Header ackHeader = new xHL7Header(ackStorage);
                    ackStorage.Header = ackHeader;
                    ackStorage.EscapeDelimiter = received.EscapeDelimiter;
                    ackStorage.FieldDelimiter = received.FieldDelimiter;
                    ackStorage.SubComponentDelimiter = received.SubComponentDelimiter;
                    ackStorage.RepeatDelimiter = received.RepeatDelimiter;
                    ackStorage.ComponentDelimiter = received.ComponentDelimiter;
                    ackStorage.RecordDelimiter = received.RecordDelimiter;

                    ackHeader.f03_SendingApplication = new xHL7DH(ackStorage) { NameSpaceID = "A3CPC" };
                    ackHeader.f05_ReceivingApplication = new xHL7DH(ackStorage) { NameSpaceID = "PC" };
                    ackHeader.f07_Timestamp = DateTime.Now;
                    ackHeader.f09_MessageType = "ACK";
                    // The control id from the received header is echoed in MSH and MSA so the
                    // sender can match the ACK to its message.
                    ackHeader.f10_MessageControlId = received.Header.f10_MessageControlId;
                    ackHeader.f15_AcceptAckType = string.Empty;
                    ackHeader.f16_ApplicationAckType = string.Empty;

                    xHL7MSA msa = new xHL7MSA(ackStorage);
                    ackHeader.MSA_Segment = msa;
                    // "AA" is sent for every frame, before the result is converted, so a message
                    // that later fails to convert is still acknowledged.
                    msa.f01_AcknowledgementCode = "AA";
                    msa.f02_MessageControlId = received.Header.f10_MessageControlId;

                    PacketBuffer ackPb = new PacketBuffer();
                    ackStorage.SerializeToWireFormat(ackPb);
                    // The ACK is written before the entry is queued.
                    WriteDataToConnector(m_ResourceUid, ackPb);
                    m_ResultQueue.Add(qe);


                }
            }
        }

        void HandleMessage(xmError xm_)
        {
            if (xm_ is xmTransportError)
            {
                xmTransportError txferr = xm_ as xmTransportError;
                eTransportError result = txferr.TransportError;
                // A lost connection is handled here by reconnecting and is not passed on. Every
                // other error goes to the parent.
                if (result == eTransportError.LostConnection)
                {
                    LinkState = eLinkState.NotConnected;
                    ConnectToResource();
                    return;
                }
                PostToParent(xm_);
            }
            else
            {
                PostToParent(xm_);
            }
        }

        //*************************** DATA HANDLING METHODS ********************************
        List<PacketBuffer> HL7toAstmResults(xHL7Storage storage_)
        {
            List<PacketBuffer> astmPBs = new List<PacketBuffer>();

            // The MSH message control id is used as the specimen id on every order in the message.
            string specimenid = storage_.Header.f10_MessageControlId;

            foreach (xHL7Patient hl7Patient in storage_.Header.Patients)
            {
                xAstmStorage astmStorage = new xAstmStorage();
                astmStorage.ComponentDelimiter = storage_.ComponentDelimiter;
                astmStorage.EscapeDelimiter = storage_.EscapeDelimiter;
                astmStorage.FieldDelimiter = storage_.FieldDelimiter;
                astmStorage.RepeatDelimiter = storage_.RepeatDelimiter;

                xAstmHeader newHeader = new xAstmHeader(astmStorage)
                {
                    f05_SenderId = new List<string>() { storage_.Header.f03_SendingApplication.NameSpaceID },
                    f12_ProcessingID = storage_.Header.f11_ProcessingId,
                    f14_Timestamp = storage_.Header.f07_Timestamp.LocalDateTime
                };
                astmStorage.Header = newHeader;

                // Each packet has exactly one patient, so its sequence number is always 1.
                xAstmPatient newPatient = new xAstmPatient(astmStorage)
                {
                    f02_SequenceNr = 1,
                    f03_PracticeId = hl7Patient.f03_PatientIdInternal,
                    f06_Patient = new xAstmPatientInfo(astmStorage)
                    {
                        c01_LastName = hl7Patient.f05_Patient.c01_LastName,
                        c02_FirstName = hl7Patient.f05_Patient.c02_FirstName,
                        c03_Initial = hl7Patient.f05_Patient.c03_Initial,
                    },
                    f08_DOB = hl7Patient.f07_DOB.LocalDateTime,
                    f09_Sex = hl7Patient.f08_sex
                };
                astmStorage.Header.Patients.Add(newPatient);

                int orderSeq = 1;

                foreach (xHL7ObservationRequest orderRec in hl7Patient.OBR)
                {
                    xAstmOrder astmOrder = new xAstmOrder(astmStorage)
                    {
                        f02_SequenceNr = orderSeq++,
                        f03_SpecimenIds = new List<string>() { specimenid },
                        f05_TestIds = new xAstmSerializableList<xAstmTestInfo>()
                                        {
                                            new xAstmTestInfo(astmStorage)
                                            {
                                                // Every order gets the fixed test code "CBC",
                                                // whatever the OBR contains.
                                                c04_TestCode = "CBC",
                                                c02_TestName = "Complete Blood Count",
                                            }
                                        },
                        f08_SpecimenCollectionTimestamp = orderRec.f07_CollectedTimeStamp.LocalDateTime,
                        f23_ResultsReportTimestamp = DateTime.Now,
                    };
                    newPatient.Orders.Add(astmOrder);

                    int resltSeq = 1;

                    foreach (xHL7Result hl7result in orderRec.OBX)
                    {
                        List<string> lstr = new List<string>();
                        // The single HL7 result value becomes a one-element ASTM value list.
                        lstr.Add(hl7result.f05_ResultValues);
                        xAstmResult result = new xAstmResult(astmStorage)
                        {
                            f02_SequenceNr = resltSeq++,
                            f03_TestIds = new xAstmSerializableList<xAstmTestInfo>() { new xAstmTestInfo(astmStorage) { c04_TestCode = hl7result.f03_TestIds.c01_TestId, c02_TestName = hl7result.f03_TestIds.c02_TestName } },
                            f04_ResulValues = lstr,
                            f05_Units = hl7result.f06_Units.c02_Text,
                            f11_PerformingTech = hl7result.f16_ObserverId.c03_FirstName,
                            f13_CompletedTimestamp = astmOrder.f23_ResultsReportTimestamp,
                        };
                        astmOrder.Results.Add(result);

                    }
                }
                PacketBuffer result_pb = new PacketBuffer();
                astmStorage.Serialize(result_pb);
                astmPBs.Add(result_pb);
            }
            return astmPBs;
        }

        //*************************** MULTI-THREADED DATA PROCESSING ***********************

        void ProcessResult(ManualResetEvent exitEvent_)
        {
            // WaitOne returns true when the exit event is set, which ends the loop. Otherwise it
            // times out after one second, and at most one entry is handled per pass.
            while (!exitEvent_.WaitOne(1000))
            {
                if (!this.m_ResultQueue.isEmpty)
                {
                    //every second check if any outstanding data files
                    Abacus_QueEntry dqe = this.m_ResultQueue.Next();
                    xHL7Storage store = new xHL7Storage();
                    // Set before Deserialize so that HL7 timestamps are parsed in this
                    // minute-resolution format.
                    store.DateTimeFormat = "yyyyMMddHHmm";
                    // Rewinds the stored frame so parsing starts at its first byte even if it was
                    // read before.
                    dqe.Storage.ReadPosition = 0;
                    m_log.Debug4("Deserializing");
                    m_log.Debug4(Environment.NewLine + dqe.Storage.GetRangeCopyAsString(0, dqe.Storage.Length));
                    store.Deserialize(dqe.Storage, true);
                    List<PacketBuffer> astmPBs = HL7toAstmResults(store);
                    m_log.Debug4("preparing " + astmPBs.Count.ToString() + " ASTM Packets for DataServer");

                    foreach (PacketBuffer pb in astmPBs)
                    {
                        xwmResults result = new xwmResults();
                        result.SendingEntityUidType = kvKey.kvEngine;
                        result.SendingEntityUid = ConfigDb.Instance.EngineUid;
                        result.RecipientEntityUidType = kvKey.kvData;
                        // The recipient uid is left empty. Delivery depends on the routed
                        // message's target, the data server uid.
                        result.RecipientEntityUid = Guid.Empty;
                        result.SourceDeviceUid = ModuleUid;
                        result.BlobType = kvKey.kvDiskBlob;

                        result.BinaryBlob = pb.GetRangeCopy(0, pb.Length);
                        m_log.Debug4("Posting ASTM Packet to DataServer");
                        PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, result));
                    }
                }
            }
        }

        //*************************** MESSAGE HANDLING *************************************

        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The dynamic cast makes the runtime choose the HandleMessage overload that best fits
            // the message's actual type. A type with no fitting overload makes the runtime binder
            // throw.
            this.HandleMessage((dynamic)xm_);
        }

        void HandleMessage(xmRun xm_)
        {
            /* START THE TRANSLATOR HERE */
            ConnectToResource();
        }

        void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable Info = new xmDeviceInfoAvailable(ModuleUid);
            Info.DevInfo = new DeviceInfo()
            {
                DeviceUid = this.ModuleUid,
                DeviceType = kvDeviceType.dtTranslator,
                DeviceName = this.ModuleName,
                DeviceDesc = this.m_module.description
            };
            PostToParent(Info);    
        }

        void HandleMessage(xmRoutedWireMessage xm_)
        {
            if (xm_.xwmMessage is xwmOrder)
            {
                xwmOrder order = xm_.xwmMessage as xwmOrder;
                PacketBuffer pb = new PacketBuffer(order.BinaryBlob, false);
                xAstmStorage store = new xAstmStorage();
                // If an order cannot be parsed as ASTM, it is logged with its type and uid and
                // then ignored.
                if (!store.Deserialize(pb, true))
                {
                    m_log.Error("Unable to deserilize ASTM from " + order.GetType() + ", " + order.MessageUid);
                    return;
                }
                xAstmQueueEntry qe = new xAstmQueueEntry()
                {
                    ContainerXwmType = order.GetType().AssemblyQualifiedName,
                    MessageUid = order.MessageUid,
                    Storage = store
                };
            }
        }

        /// <summary>
        /// Every state change goes through this setter so each change of framing state is logged at
        /// Debug4.
        /// </summary>
        eDataState m_DataState
        {
            get { return this.datastate_; }
            set { this.datastate_ = value; m_log.Debug4("eDataState = " + datastate_.ToString()); }
        }
   }//eoc
}
