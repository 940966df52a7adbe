/*
 * Forwards lab results to an HL7 host over a REST connector, one message at a time. Routed results
 * are converted to HL7, adjusted by xLate, and saved both to a disk-backed buffer and to an
 * in-memory send queue. A background thread checks every five seconds. Once the resource link is
 * open and no message is awaiting an answer, it sends the head of the queue and records that entry
 * in vmHL7Log. The host's reply, a transport error or a send exception ends that message through
 * onMessageComplete, which reports status and removes the entry from both queues.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using prineTia.Framework;
using System.IO;

namespace prineTia.Translator.PracticeFusionResults
{
    public class QuaritoPracticeFusionResults : xTranslatorBase
    {
        /// <summary>
        /// Tracks what a reply from the connector means; only WaitResultsAck causes a reply to be
        /// parsed as an acknowledgement.
        /// </summary>
        public enum eDataState
        {
            None,
            WaitResourceOpen,
            WaitResultsAck,
            Complete
        }

        private const int mshControlId = 9;
        private const int mshType = 8;
        private const int qrdSampleId = 8;
        private const string Userid = "xLab";
        private const string Password = "<PASSWORD>";
        private const string Facility = "xLab";

        /// <summary>
        /// Set by the send thread and read or reset by the message handlers.
        /// </summary>
        private eDataState m_DataState;
        /// <summary>
        /// Persisted copy of every queued entry, so results not yet answered are reloaded at the
        /// next start.
        /// </summary>
        private prineTia.Framework.DiskBackedSyncList<xHL7LogEntry> m_RoutedMsgBuffer;
        /// <summary>
        /// Holds the entry currently awaiting the host's answer; null means nothing is in flight,
        /// which the send loop requires before sending another.
        /// </summary>
        private VarMutex<xHL7LogEntry> vmHL7Log = new VarMutex<xHL7LogEntry>();
        private PacketBuffer m_pb = new PacketBuffer();
        /// <summary>
        /// Send queue in arrival order; entries are peeked, not taken, and stay until
        /// onMessageComplete removes them.
        /// </summary>
        private SyncList<xHL7LogEntry> m_ToDeviceMsgQue = new SyncList<xHL7LogEntry>();
        private ThreadProcImpl m_ThreadToDevice;
        /// <summary>
        /// Resource handle from xmResourceOpen, used as the target of every write.
        /// </summary>
        private Guid m_ResourceUid = Guid.Empty;

        public QuaritoPracticeFusionResults(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
        {
            // For a module named Lab1 the file is Lab1-queue.db in the configured database
            // directory.
            m_RoutedMsgBuffer = new prineTia.Framework.DiskBackedSyncList<xHL7LogEntry>(m_log, System.IO.Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName  + "-queue.db"));
        }

        private void ConnectToResource()
        {
            // The opening state keeps the send loop idle until xmResourceOpen sets the link open.
            LinkState = eLinkState.eLinkStateOpening;
            var xm = new xmOpenResource(ModuleUid);
            xm.Params = new xParamDictionary
            {
                { "user_agent", m_params.ParamString("user_agent") },
                { "base_url", m_params.ParamString("base_url") },
                { "authentication", m_params.ParamString("authentication") },
                { "auth_username", m_params.ParamString("auth_username") },
                { "auth_password", m_params.ParamString("auth_password") }
            };

            m_Connector.Post(xm);
        }

        
        private void DisconnectFromResource()
        {

        }
        
        protected override void InitializeTranslator()
        {
            vmHL7Log.Value = null;
            // Reload entries persisted before the last shutdown; the type filter below matches the
            // ContainerXwmType written for routed results.
            m_RoutedMsgBuffer.ReadFromDisk();
            //get all the entries that held up from last time and process them again
            List<xHL7LogEntry> outList = m_RoutedMsgBuffer.Find(itm =>
                itm.ContainerXwmType ==
                typeof(prineTia.Framework.xHL7LogEntry).AssemblyQualifiedName);
            Log.Debug1($"Preparing {outList.Count} que entries for Host Results");
            foreach (xHL7LogEntry le in outList)
            {
                m_ToDeviceMsgQue.Add(le);
            }
            // The send loop starts only after the queue has been refilled.
            m_ThreadToDevice = ThreadProcImpl.CreateThread($"AcumenFrameQue-{ModuleName}", ToDeviceQueProc);
        }
        protected override void DestroyTranslator()
        {
            try
            {

                LinkState = eLinkState.eLinkStateClosing;
                m_ThreadToDevice.Stop();
                // -1 waits without a time limit for the send loop to return; the finally block
                // marks the link closed even if stopping throws.
                m_ThreadToDevice.WaitForExit(-1);
            }
            finally
            {
                LinkState = eLinkState.eLinkStateClosed;
            }
        }


        private void onPacketSent(Guid packetUid)
        {

        }

        private void HandleMessage(xmResourceOpen xm_)
        {
            // Later writes target this resource, and the open state lets the send loop start
            // sending.
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.eLinkStateOpen;

        }

        private void HandleMessage(xmResourceClosed xm_)
        {
            LinkState = eLinkState.eLinkStateClosed;
        }

        private void HandleMessage(xmDataAvailable xm_)
        {
            // Only replies in WaitResultsAck are read as acknowledgements; in None or Complete the
            // data is dropped, and in WaitResourceOpen it is dropped and the state reset.
            switch(m_DataState)
            {
                default:
                    return;

                case eDataState.WaitResourceOpen:
                    m_DataState = eDataState.None;
                    return;
                
                case eDataState.WaitResultsAck:
                    break;
            }
                var data = xm_.Data.GetRangeCopyAsString(0, xm_.Data.Length);
                 m_log.Debug4("Received from REST:");
                 m_log.Debug4(data);
            var storage = new xHL7Storage();
            storage.Deserialize(xm_.Data,true);
            // Any MSA-1 code other than AA, such as AE or AR, counts as a rejection, and the
            // status carries the MSA-3 text.
            if(storage.Header.MSA_Segment.f01_AcknowledgementCode != "AA")
            {
                     onMessageComplete(false, "Host Nak'ed message\n"+storage.Header.MSA_Segment.f03_Message);
                // Host Nak'ed our message
            }
            else
            {
                     onMessageComplete(true, "Host Acked message" );
               // Host Ack'ed our msg so send the next one
            }
            // Reset so that a further reply is not taken as another acknowledgement.
            m_DataState = eDataState.None;
        }

        private void HandleMessage(xmTransportError xm_)
        {
            m_log.Error("Rest Transport Error" + xm_.Message);
            LinkState = eLinkState.eLinkTransportError;
            // Only a message awaiting its answer is failed; an error while idle changes only the
            // link state.
            if(m_DataState == eDataState.WaitResultsAck)
            {
                onMessageComplete(false, "Message Transport Error:\n" + xm_.Message);
                m_DataState = eDataState.None;
            }
            // Open again: a host that is away now may be back for the next result.
            ConnectToResource();
        }

        private void HandleMessage(xmError xm_)
        {
            PostToParent(xm_);
        }

        private void sendToDevice()
        {
            
        }
       
        public override void ReceiveMessage(xmIMessage xm_)
        {
            // dynamic picks the HandleMessage overload that matches the runtime message type.
            HandleMessage((dynamic)xm_);
        }
        private void HandleMessage(xmRun xm_)
        {
           ConnectToResource();
        }

       
        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            var xm = new xmDeviceInfoAvailable(ModuleUid);
            xm.DevInfo = new DeviceInfo
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.eHS,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };
            PostToParent(xm);
        }
        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            // Only results are forwarded; other routed messages are ignored.
            if (xm_.xwmMessage is xwmResults results)
            {
                var conv = new xHL7Conversions();
                xHL7Storage storage = null;

                try
                {

                    storage =  conv.xwmToHL7(results, m_params, m_module, "yyyyMMddHHmmss");
                }
                catch(Exception ex)
                {
                    m_log.Error(ex.Message);
                    // A result that cannot be converted is reported as failed and is never queued.
                    SendStatusMessage(results.MessageUid, kvStatusCode.e3Failed, ex.Message, kvErrorCode.eSuccess, null);
                    return;

                }
                // Perform XLate on Storage
                xLate(storage);
                
                
               
                // ContainerXwmType must match the filter in InitializeTranslator for the entry to
                // be queued again after a restart.
                var entry = new xHL7LogEntry
                {
                    MessageUid = results.MessageUid,
                    Timestamp = DateTime.MinValue,
                    ContainerXwmType = typeof(xHL7LogEntry).AssemblyQualifiedName,
                    Storage = storage
                };
                // Added to the disk buffer first and then to the send queue; onMessageComplete
                // removes both copies together.
                m_RoutedMsgBuffer.Add(entry);
                m_ToDeviceMsgQue.Add(entry);

                
            }
        }

        private void xLate(xHL7Storage storage_)
        {
                   
            // Fixed receiving application and facility, message type ORU^R01 and version 2.3
            // replace whatever the conversion set.
            storage_.Header.f05_ReceivingApplication = new xHL7DH(storage_) { NameSpaceID = "Practice Fusion" };
            storage_.Header.f06_ReceivingFacility = new xHL7DH(storage_) { NameSpaceID = "sampleclinic" };
            storage_.Header.f09_MessageType = "ORU^R01";
            storage_.Header.f12_VersionId = "2.3";
            // Support PF's use of ObrOrderNumber#2
            if(m_params.ParamBool("use_obr3_as_obr2","true"))
            {
                // The parameter defaults to true; it walks every OBR under every ORC of the first
                // patient only, and each placer order number takes the filler order number's
                // value.
                foreach(var orc in storage_.Header.Patients[0].ORC)
                {
                    foreach(var obr in orc.OBR)
                    {
                        obr.f02_PlacerOrderNumber = obr.f03_FillerOrderNumber;
                    }
                }
            }
        }

        /// <summary>
        /// Requires vmHL7Log.Value to hold the in-flight entry. A failure also removes the entry,
        /// so a rejected or errored result is not retried from the queues.
        /// </summary>
        private void onMessageComplete(bool pass_, string statusmsg_="Successfully sent")
        {
            if (pass_)
            {
                SendStatusMessage(vmHL7Log.Value.MessageUid, kvStatusCode.e2Success, statusmsg_, kvErrorCode.eSuccess, null);
            }
            else
            {
                SendStatusMessage(vmHL7Log.Value.MessageUid, kvStatusCode.e3Failed, statusmsg_, kvErrorCode.eSuccess, null);
            }
            // Only the first entry with a matching MessageUid is removed from each list.
            List<xHL7LogEntry> outList = m_RoutedMsgBuffer.Find(le =>
                le.MessageUid == vmHL7Log.Value.MessageUid);
            if(outList.Count>0)
            {             
                m_RoutedMsgBuffer.Remove(outList[0]);
            }
           

            List<xHL7LogEntry> tdList = m_ToDeviceMsgQue.Find(le =>
              le.MessageUid == vmHL7Log.Value.MessageUid);
            if (tdList.Count > 0)
            {
                m_ToDeviceMsgQue.Remove(tdList[0]);
            }
            // Clearing the in-flight entry lets the send loop pick up the next one.
            vmHL7Log.Value = null;
        }

        private void ToDeviceQueProc(ManualResetEvent exitEvent_)
        {
            // Each pass waits up to five seconds, so at most one message is sent per pass and a
            // stop request is noticed within that time.
            const int qtimeout = 5000;

            while (true)
            {
                // is it time to exit
                if (exitEvent_.WaitOne(qtimeout))
                {
                    return;
                }

                if (LinkState != eLinkState.eLinkStateOpen) continue;    // not ready

                if (m_ToDeviceMsgQue.isEmpty) continue;  // nothing to send 


                if (vmHL7Log.Value != null) continue;  // another frame is being sent

                // this message goes to the device

                var entry = m_ToDeviceMsgQue.Peek();

                // Marks the entry as in flight before sending, so later passes skip until it is
                // answered.
                vmHL7Log.Value = entry;

                var pb = new PacketBuffer();
                m_log.Debug("Writing data to Host");
                // Uses the same timestamp pattern as the conversion in the routed-message handler.
                entry.Storage.DateTimeFormat = "yyyyMMddHHmmss";
                entry.Storage.Serialize(pb);
                m_log.Debug2(pb.GetRangeCopyAsString(0,pb.Length));

                try
                {
                xParamDictionary pd = new xParamDictionary()
                {
                    {"endpoint", m_params.ParamString("res1_endpoint")},
                    {"method", m_params.ParamString("res1_method")},
                    {"content_type", m_params.ParamString("res1_content_type")},
                    {"accept", m_params.ParamString("res1_accept")}

                };
                // The state is set before writing so that a reply arriving straight after the
                // write is read as the acknowledgement.
                m_DataState = eDataState.WaitResultsAck;
                WriteDataToConnector(m_ResourceUid, pb, pd);
                }
                catch(Exception ex)
                {
                    m_log.Error("Rest Error: " + ex.Message);
                    m_DataState = eDataState.None;
                    // A failed write ends the message as failed and clears the in-flight entry.
                    onMessageComplete(false, ex.Message);
                }

            }
        }
    }

    public class oHL7Results
    {
        public bool ack;
        public string controlID;
        public string data;
    }
}
