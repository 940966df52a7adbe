/*
 * Receives order messages from the framework, decodes their ASTM payload into one fixed-width
 * native frame per test, and keeps those frames in a disk-backed queue until the instrument asks
 * for them. Incoming bytes pile up in one shared buffer and are dispatched by total length: 11 is
 * discarded, 18 is an order request, 3 is a download reply, and any other length is parsed as
 * results and forwarded to the data server. Every write goes to the resource Uid learned when the
 * connector reports the resource open. vmMsg carries the entry last sent across calls until the
 * instrument's reply to it arrives.
 */
using System;
using System.IO;
using System.Collections.Generic;
using prineTia;
using prineTia.Framework;
using System.Net.Sockets;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using eAscii = prineTia.Framework.eAstmControlChar;


namespace prineTia.Translator.MiniCap
{
    public interface IMCCallBack
    {
        void OnCompleteMessageSent();
        Guid ProvideResourceUid();
        void OnCompleteMessage();

    }

    /// <summary>
    /// Serves as its own callback: Initialize is given this object for both the translator and the
    /// callback, so every write through m_trans and m_cb comes back to this instance.
    /// </summary>
    public class QuaritoMiniCap : xTranslatorBase, IMCCallBack
    {
        private SyncList<PacketBuffer> m_FramesToDevice = new SyncList<PacketBuffer>();
        PacketBuffer m_pb = new PacketBuffer();
        private IMCCallBack m_cb;
        private xTranslatorBase m_trans;

        /// <summary>
        /// Holds the queue entry whose frame was last written to the instrument; the length-3 reply
        /// branch reads it to report success or failure and then clears it.
        /// </summary>
        private VarMutex<MiniCapQueueEntry> vmMsg = new VarMutex<MiniCapQueueEntry>();
        private System.Collections.Generic.Queue<PacketBuffer> m_queryResponse;
        private Guid m_ResourceUid = Guid.Empty;
        /// <summary>
        /// Pending native frames, one per test. They are added when orders arrive, searched when
        /// the instrument sends a request, and removed only after the instrument acknowledges the
        /// download.
        /// </summary>
        DiskBackedSyncList<MiniCapQueueEntry> m_RoutedMsgBuffer;


        public QuaritoMiniCap(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
        {
            // The queue file is named after the module, so two modules with different names never
            // share one file.
            m_RoutedMsgBuffer = new DiskBackedSyncList<MiniCapQueueEntry>(m_log, System.IO.Path.Combine(ConfigDb.Instance.DatabaseDir, this.ModuleName + "-queue.db"));
        }


        void IMCCallBack.OnCompleteMessageSent()
        {

        }

        /// <summary>
        /// Returns Guid.Empty until a resource-open message arrives, and again after the resource
        /// closes.
        /// </summary>
        Guid IMCCallBack.ProvideResourceUid()
        {
            return m_ResourceUid;
        }

        void IMCCallBack.OnCompleteMessage()
        {

        }

        private void ConnectToResource()
        {
            // The connector answers asynchronously; the reply arrives as xmResourceOpen or as a
            // transport error.
            LinkState = eLinkState.eLinkState_Connecting;
            ((xIMessageQueHandler)m_Connector).Post(new xmOpenResource(ModuleUid));
        }

        protected override void InitializeTranslator()
        {
            Initialize(this, this, m_params);
            // Reloads entries saved by earlier runs, so orders that were queued but not yet
            // downloaded are still found by later requests.
            m_RoutedMsgBuffer.ReadFromDisk();
        }

        protected override void DestroyTranslator()
        {
            LinkState = eLinkState.eLinkState_Disconnected;
        }

        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Connected");
            // Later writes take this Uid through ProvideResourceUid, so nothing is addressed to
            // the device until this runs.
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.eLinkState_Connected;
        }


        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            m_ResourceUid = Guid.Empty;
            LinkState = eLinkState.eLinkState_Disconnected;
        }

        private void Initialize(xTranslatorBase translator_, IMCCallBack cb_, xParamDictionary params_)
        {
            m_cb = cb_;
            m_trans = translator_;
            m_queryResponse = new Queue<PacketBuffer>();
        }

        private void HandleMessage(xmDataAvailable xm_)
        {
            HandleNewData(xm_.Data);
        }

        /// <summary>
        /// Bytes accumulate in m_pb across calls. Each branch of the length switch clears it, so
        /// one dispatch consumes the whole buffer, whatever it held.
        /// </summary>
        public void HandleNewData(PacketBuffer pb_)
        {
            m_pb.Write(pb_, 0, pb_.Length);

            var stxPosition = m_pb.GetPatternPosition((byte)eAscii.STX);

            // If no STX appears anywhere in the accumulated bytes, the whole buffer is dropped
            // rather than kept for a later frame.
            if (stxPosition < 0)
            {
                // No message, empty buffer and wait for more data
                m_pb.Clear();
                return;
            }

            var etx = m_pb.GetPatternPosition((byte)eAscii.ETX);
            var eot = m_pb.GetPatternPosition((byte)eAscii.EOT);

            // A start byte has arrived but no ETX or EOT yet, so the frame is incomplete and the
            // buffer is kept for the next call.
            if (etx < 0 && eot < 0)
            {
                return;
            }

            int respLength = m_pb.Length;

            // The branch is chosen by the total buffered length, not by message content. A partial
            // frame combined with a following one therefore falls through to the results parser.
            switch (respLength)
            {
                case 11: // Handle Active Modle
                    m_pb.Clear();
                    break;

                case 18: // handle Reuest for order
                    //send ACK
                    mcMsg2 msg = new mcMsg2();
                    m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), msg.serialize());

                    //deseriailz query
                    mcMsg6 newMsg = new mcMsg6();
                    // mcMsg6 takes one byte at offset 1 as the program code and 15 bytes from
                    // offset 2 as the sample ID, so an 18-byte frame has exactly one byte left
                    // after the sample ID.
                    mcMsg6 queryMsg = newMsg.deSerailize(m_pb);
                    //send message
                    vmMsg.Value = null;
                    // Only entries whose ContainerXwmType holds the MiniCapQueueEntry type name
                    // are considered; every entry added in the routed-message handler carries that
                    // name.
                    var MQE = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(MiniCapQueueEntry).AssemblyQualifiedName);

                    // Each entry whose program code and trimmed sample ID match has its frame
                    // written. With several matches, all are sent and vmMsg ends up holding the
                    // last one.
                    foreach(MiniCapQueueEntry m in MQE)
                    {
                        var code = m.ProgramCode.ToString();
                        var sample = m.SampleID.Trim(); ;

                        if(queryMsg.code == code)
                        {
                            if (queryMsg.sampleID.Trim() == sample)
                            {
                                {
                                    vmMsg.Value = m;
                                    m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), m.Storage);
                                }
                            }

                        }
                    }

                    // No queued frame matched this request, so the fixed mcMsg7 reply is sent
                    // instead of a program.
                    if (vmMsg.Value == null)
                    {
                        mcMsg7 reply = new mcMsg7();
                        m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), reply.serialize());
                    }
                    
                   m_pb.Clear();

                    break;

                case 3: // Report Download Success
                    
                    // handle nak
                    var ack = m_pb.GetPatternPosition((byte)eAscii.ACK);
                    // A 3-byte reply without an ACK byte counts as a rejection. The pending entry
                    // is reported as failed and cleared but left in the queue, so the same request
                    // can send it again.
                    if(ack < 0)
                    {
                        if (vmMsg.Value != null)
                        {
                            m_log.Error("Instrument Nak'ed Download");
                            SendStatusMessage(vmMsg.Value.xwmMessageUid, kvStatusCode.SC_FAILED, "Instrument Nak'ed Program Code: " + vmMsg.Value.ProgramCode, kvErrorCode.NE, null);
                            vmMsg.Value = null;
                        }
                        m_pb.Clear();
                        break;
                    }

                    if (vmMsg.Value != null)
                    {
                        //success
                        SendStatusMessage(vmMsg.Value.xwmMessageUid, 
                            kvStatusCode.SC_COMPLETED, "Download Successful for Program Code: " + vmMsg.Value.ProgramCode,
                            kvErrorCode.NE, null);
                        // Removing the entry from the queue after the ACK keeps it from being sent
                        // for a later request with the same code and sample.
                        m_RoutedMsgBuffer.Remove(vmMsg.Value);
                        vmMsg.Value = null;
                    }
                    m_pb.Clear();
                    break;

                default:
                    // Any length other than 11, 18 or 3 is treated as a results frame. The parsed
                    // results are routed to the data server, then the same mcMsg2 reply used for
                    // requests is written back.
                    mcResults trans = new mcResults();
                    xwmResults results = trans.deSerialize(m_pb, this);
                    //Send to server
                    PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, (xWireMessageBase)results));
                    mcMsg2 msg1 = new mcMsg2();
                    m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), msg1.serialize());

                    m_pb.Clear();
                    break;
            }

        }



        private void HandleMessage(xmError xm_)
        {
            if (xm_ is xmTransportError)
            {
                var ex = xm_ as xmTransportError;

                switch (ex.TransportError)
                {
                    case eTransportError.TE_Closed:
                        LinkState = eLinkState.eLinkState_Disconnected;
                        break;

                    case eTransportError.TE_OpenFailed:
                        LinkState = eLinkState.eLinkState_Disconnected;
                        // When opening fails, the state goes back to disconnected and a new open
                        // is posted at once. This repeats for as long as opening keeps failing.
                        ConnectToResource();
                        break;

                    default:
                        break;
                }
            }
            else
            {
                //Pass it up
                PostToParent(xm_);
            }
        }

        /// <summary>
        /// Builds one frame per test ID of every order of every patient, in that nesting order. The
        /// routed-message handler relies on this order to pair each frame with its sample ID.
        /// </summary>
        private List<PacketBuffer> Generate_Native(xAstmStorage msg)
        {
            List<PacketBuffer> programFrames = new List<PacketBuffer>();
            PacketBuffer f = new PacketBuffer();

            foreach (var patient in msg.Header.Patients)
            {
                foreach (var order in patient.Orders)
                {
                    foreach(var tests in order.f05_TestIds)
                    {
                        f = new PacketBuffer();
                        f.Write((byte)eAscii.STX); // beginning of each frame
                        f.WriteString(tests.c04_TestCode); // ‘T’ Program code 1 byte
                        f.WriteString("0000");

                        // Only the first specimen ID is used. It is padded to 15 characters, but a
                        // longer ID is not cut, which would shift every later field.
                        string sID = order.f03_SpecimenIds[0].PadRight(15, ' ');
                        f.WriteString(sID); //Left justify and space pad the Specimen ID - Max 15 characters

                        var fullName = (patient.f06_Patient.c01_LastName + "," + patient.f06_Patient.c02_FirstName).PadRight(30, ' ');

                        // Padding to 30 and then taking 30 characters fixes the name field width:
                        // "Doe,Jo" gets 24 trailing spaces, and a 40-character name loses its last
                        // 10.
                        f.WriteString(fullName.Substring(0, 30)); //Patient name - Last Name, First Name left justify and space pad to 30 long
                        // DOB
                        f.WriteString(patient.f08_DOB.ToString("ddMMyyyy")); // patient birth date example 24011966 for 24th of January 1966
                        f.WriteString(patient.f09_Sex.PadRight(1, 'U').Substring(0, 1)); // person’s sex (M or F or U)
                        //Determining the age of a person (lifetime) in full years by subtracting the person’s date of birth from the test date
                        var LivingDate = order.f08_SpecimenCollectionTimestamp - patient.f08_DOB;
                        // The age is zero-padded to three digits; an age of 7 is written as "007".
                        f.WriteString(CalculateAgeCorrect(patient.f08_DOB, order.f08_SpecimenCollectionTimestamp).ToString().PadLeft(3, '0')); // tells the age of the person
                        f.WriteString(" ".PadRight(20, ' '));
                        f.WriteString(order.f08_SpecimenCollectionTimestamp.ToString("ddMMyyyy")); // Draw date Date of sample draw / collection 8 bytes
                        f.WriteString("000.0"); // dillution Pre - dilution factor(1 - based) 6 bytes
                        // With a one-character test code, the frame totals 247 bytes: STX 1, code
                        // 1, zeros 4, sample 15, name 30, birth date 8, sex 1, age 3, blanks 20,
                        // draw date 8, dilution 5, five blank fields 150 and EOT 1.
                        for (int p = 0; p < 5; p++) {
                            f.WriteString(" ".PadRight(30, ' '));
                        }
                        f.Write((byte)eAscii.EOT); // end of transmission
                        programFrames.Add(f);
                    }
                }
            }

            return programFrames;
        }

        private int CalculateAgeCorrect(DateTime birthDate, DateTime now)
        {
            int age = now.Year - birthDate.Year;
            // Takes one year off when the birthday has not yet come in the later year. For a birth
            // on 24 Jan 1966 and a collection on 10 Jan 2000, 34 becomes 33.
            if (now.Month < birthDate.Month || (now.Month == birthDate.Month && now.Day < birthDate.Day))
                age--;

            return age;

        }

        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The dynamic cast picks, at run time, the HandleMessage overload that matches the
            // message's actual type.
            HandleMessage((dynamic)xm_);
        }

        private void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }
        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable msg = new xmDeviceInfoAvailable(ModuleUid);
            msg.DevInfo = new DeviceInfo
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.DEV_INSTRUMENT,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };
            PostToParent(msg);
        }
        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            // Is this a native order? 
            if (xm_.xwmMessage is xwmOrder)
            {
                var msg = xm_.xwmMessage as xwmOrder;

                var pb = new PacketBuffer(msg.BinaryBlob, false);

                xAstmStorage astm = new xAstmStorage();
                if (!astm.Deserialize(pb, true))
                {
                    m_log.Error("Unable to deserilize ASTM from " + msg?.GetType() + ", " + msg?.MessageUid);
                    return;
                }
                // Builds one padded sample ID per test, using the same patient, order and test
                // nesting as Generate_Native. Indexing with frameIndex therefore pairs each frame
                // with the ID of its own order.
                var sampleIDs = astm.Header.Patients.SelectMany(p => p.Orders)
                    .SelectMany(o => o.f05_TestIds.Select(t => o.f03_SpecimenIds[0].PadRight(15))).ToList();
                int frameIndex = 0;

                var nativeMessages = Generate_Native(astm);


                foreach (var message in nativeMessages)
                {

                    // The byte just after the leading STX is the test code, which becomes the
                    // entry's ProgramCode for request matching.
                    var program = message.GetRangeCopy(1, 1);
                    string sampleID = sampleIDs[frameIndex++];

                    MiniCapQueueEntry storage = new MiniCapQueueEntry()
                    { MessageUid = Guid.NewGuid(), xwmMessageUid = msg.MessageUid, 
                        SampleID = sampleID, ProgramCode = (char)program[0],
                        ContainerXwmType = typeof(MiniCapQueueEntry).AssemblyQualifiedName, Storage = message
                    };

                    // Each frame gets its own new MessageUid but keeps the order's Uid in
                    // xwmMessageUid, which is where the download status is reported.
                    m_RoutedMsgBuffer.Add(storage);

                }

                var queueEntry = new xAstmQueueEntry
                { ContainerXwmType = msg.GetType().AssemblyQualifiedName,
                    MessageUid = msg.MessageUid,
                    Storage = astm
                };

            }
        }
    }

}
