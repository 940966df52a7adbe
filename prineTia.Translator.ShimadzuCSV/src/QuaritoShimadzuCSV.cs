/*
 * Turns Shimadzu tab- or comma-delimited result exports into ASTM packets and forwards them to a
 * data server. When data arrives, getFrame first groups the rows under each drug block, then
 * regroups them into one packet per sample ID, with one order and one result for each drug that
 * sample appears in. The packets go into a disk-backed result queue. A background thread started
 * by InitializeTranslator drains that queue and posts each packet upstream. ReceiveMessage routes
 * each incoming message to the HandleMessage overload matching its runtime type, and routed order
 * messages are deserialized into a separate disk-backed buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using prineTia.Framework;

namespace prineTia.Translator.ShimadzuCSV
{
    public class QuaritoShimadzuCSV : xTranslatorBase
    {
        PacketBuffer Buffer = new PacketBuffer();
        PacketBuffer m_pb = new PacketBuffer();
        /// <summary>
        /// Set when an xmResourceOpen arrives and reset to Guid.Empty when the resource closes.
        /// </summary>
        Guid m_ResourceUid = Guid.Empty;
        /// <summary>
        /// Replaced with a fresh list on every getFrame call.
        /// </summary>
        List<xAstmStorage> astmPackets;

        /// <summary>
        /// getFrame compares these strings with the "Sample Type" column, and only the eControl and
        /// eUnknown values lead to a kept row.
        /// </summary>
        public class eTypeOfSample
        {
            public const string eUnknown = "Unknown";
            public const string eControl = "Control";
            public const string eStandard = "Standard(Calc.Point)";
        }

        /// <summary>
        /// One block of the export: a drug name and its sample rows, in file order.
        /// </summary>
        private class DrugList
        {
            public string drugName;
            public List<SampleList> samples;

            public DrugList(string name)
            {
                this.drugName = name;
                this.samples = new List<SampleList>();
            }
        }

        /// <summary>
        /// Raw string values of one data row; nothing is parsed until the packets are built.
        /// </summary>
        private class SampleList
        {
            public string sampleID;
            public string conc;
            public string datetime;
            public string type;
        }

        private List<DrugList> listOfDrugs;
        /// <summary>
        /// Holds each sample ID once, in first-seen order, and that order sets the order of the
        /// output packets.
        /// </summary>
        private List<string> sampleIdList;

        /// <summary>
        /// Returns false when no header row has been seen yet, when the column name is missing, or
        /// when the row is too short. For example, if "Conc." maps to index 5 and a row has only 4
        /// fields, the call fails and the caller skips that row.
        /// </summary>
        private static bool TryGetField(string[] row_, Dictionary<string, int> header_, string name_, out string value_)
        {
            value_ = null;
            int index;
            if (header_ == null || !header_.TryGetValue(name_, out index) || index < 0 || index >= row_.Length)
                return false;
            value_ = row_[index];
            return true;
        }

        /// <summary>
        /// Runs two passes: it first collects drug blocks and their sample rows, then builds the
        /// packets from them. Returns null only from the line check inside the loop.
        /// </summary>
        List<xAstmStorage> getFrame(String data_)
        {
            var drugList = new List<DrugList>();
            int numOfDataFields = -1;

            Dictionary<string, int> headerDict = null;
            DrugList drug = null;
            sampleIdList = new List<string>();
            listOfDrugs = new List<DrugList>();
            // CRLF pairs become a single CR, so the split below yields one entry per line.
            data_ = data_.Replace("\n", "");

            var drugs = data_.Split('\r');
            foreach (var d in drugs)
            {
                if (d == null)
                {
                    m_log.Error("Invalid Data Format");
                    return null;
                }

                //in the Shimadzu file we have both tab and comma usage
                var delimiter = '\t';

                // Read again for every line. Any value other than "Tab" or "Comma" keeps the tab
                // default.
                var delimiterStr = m_params.ParamString("field_delimiter", "Tab");
                switch (delimiterStr)
                {
                    case "Tab":
                    {
                        delimiter = '\t';
                        break;
                    }
                    case "Comma":
                    {
                        delimiter = ',';
                        break;
                    }
                }

                string[] result = d.Split(delimiter);

                // Drops blank lines, lines that did not split on the chosen delimiter, and lines
                // whose first field contains "ID#" or "iD#".
                if (result.Length < 2 ||
                    result[0].Contains("ID#") ||
                    result[0].Contains("iD#"))
                    continue;

                // A "Name" row starts a new drug block, so the previous block is saved first and
                // its samples cannot mix with the next drug's.
                if (result[0] == "Name") //structure of every drug
                {
                    //before going to next drug - save the data
                    if(drug != null)
                        listOfDrugs.Add(drug);

                    //this is second values after Path, which are drugs
                    drug = new DrugList(result[1]);
                    numOfDataFields = 0;
                    continue;
                }
                
                // A header row is recognised by an empty first field followed by "Data Filename".
                // A new dictionary is built for each header, so each block may use its own column
                // layout. When a column name repeats, the first index is kept.
                if (result[0] == string.Empty && result[1] == "Data Filename") //structure of the header
                {
                    headerDict = new Dictionary<string, int>();
                    //I want to skip empty string and number of samples
                    for (int i = 2; i < result.Length; ++i)
                    {
                        if (!headerDict.ContainsKey(result[i]))
                        {
                            headerDict.Add(result[i], i);
                        }
                    }
                    continue;
                }

                //on other data - add them to drug data
                if (headerDict == null || drug == null)
                    continue;

                // All four columns must be present. Rows that come before both a header and a
                // "Name" row were already skipped above.
                string sampleType, sampleId, sampleConc, sampleAcquired;
                if (!TryGetField(result, headerDict, "Sample Type", out sampleType) ||
                    !TryGetField(result, headerDict, "Sample ID", out sampleId) ||
                    !TryGetField(result, headerDict, "Conc.", out sampleConc) ||
                    !TryGetField(result, headerDict, "Date Acquired", out sampleAcquired))
                    continue;

                var data = new SampleList();
                // Control and Unknown rows are stored the same way apart from their type tag. Rows
                // of other types, such as Standard, add nothing.
                switch (sampleType)
                {
                    case eTypeOfSample.eControl:
                    {
                        if (!sampleIdList.Contains(sampleId))
                        {
                            sampleIdList.Add(sampleId);
                        }
                        data.sampleID = sampleId;
                        data.conc = sampleConc;
                        data.datetime = sampleAcquired;
                        data.type = eTypeOfSample.eControl;
                        drug.samples.Add(data);
                        numOfDataFields++;
                        break;
                    }
                    case eTypeOfSample.eUnknown:
                    {
                        if (!sampleIdList.Contains(sampleId))
                        {
                            sampleIdList.Add(sampleId);
                        }
                        data.sampleID = sampleId;
                        data.conc = sampleConc;
                        data.datetime = sampleAcquired;
                        data.type = eTypeOfSample.eUnknown;
                        drug.samples.Add(data);
                        numOfDataFields++;
                        break;
                    }
                }
            }

            //save the data of the last drug
            if (drug != null)
                listOfDrugs.Add(drug);

            // Second pass: build one ASTM packet per collected sample ID.
            astmPackets = new List<xAstmStorage>();
            // Example: sample A appears in drugs X and Y, and sample B only in Y. Packet A gets
            // orders 1 (X) and 2 (Y), and packet B gets only order 1 (Y).
            foreach (var samp in sampleIdList)
            {
                //sample processing
                var packet = new xAstmStorage();

                var header = new xAstmHeader(packet);
                packet.Header = header;

                var patient = new xAstmPatient(packet);
                patient.f02_SequenceNr = 1;
                patient.f04_LabId = samp;
                header.Patients.Add(patient);

                int orderSeqNr = 1;

                foreach (var d in listOfDrugs)
                {
                    // If a drug block lists the same sample ID twice, Find returns only the first
                    // row.
                    var sample = d.samples.Find(sl => sl.sampleID == samp);
                    if (sample == null)
                    {
                        //not every sample have order for every drug
                        continue;
                    }

                    var order = new xAstmOrder(packet);
                    // The counter advances only for drugs that contain the sample, so order
                    // numbers stay contiguous.
                    order.f02_SequenceNr = orderSeqNr++;
                    order.f05_TestIds.Add(new xAstmTestInfo(packet){c02_TestName = d.drugName, c04_TestCode = d.drugName});
                    order.f03_SpecimenIds.Add(samp);
                    patient.Orders.Add(order);

                    var result = new xAstmResult(packet);
                    // Each order carries exactly one result, so the result sequence number is
                    // always 1.
                    result.f02_SequenceNr = 1;
                    result.f03_TestIds.Add(new xAstmTestInfo(packet){c02_TestName = d.drugName, c04_TestCode = d.drugName});
                    // Placeholder strings are mapped to numbers: "-----" becomes "0" and
                    // "N.I.(High)" becomes "99999". Any other value passes through unchanged. The
                    // stored SampleList is rewritten in place.
                    if ((sample.conc == "-----"))
                        sample.conc = "0"; //Not Yet Calculated
                    if ((sample.conc == "N.I.(High)"))
                        sample.conc = "99999"; //N.I. High (special number)
                    result.f04_ResulValues.Add(sample.conc);
                    // Every result is sent with status "F".
                    result.f09_ResultStatus = "F";
                    DateTime time = DateTime.Now;
                    // DateTime.TryParse uses the current culture. A date that fails to parse is
                    // replaced with the current time.
                    if (DateTime.TryParse(sample.datetime, out time))
                    {
                        result.f13_CompletedTimestamp = time;
                    }
                    else
                    {
                        result.f13_CompletedTimestamp = DateTime.Now;
                    }
                    order.Results.Add(result);
                }

                astmPackets.Add(packet);
            }

            return astmPackets;
        }

        /// <summary>
        /// Only announces the attempt; the state becomes connected when xmResourceOpen arrives.
        /// </summary>
        void ConnectToResource()
        {
            this.LinkState = eLinkState.eLinkConnecting;
            m_Connector.Post(new xmOpenResource(this.ModuleUid));
        }

        void HandleMessage(xmResourceOpen xm_)
        {

            m_log.Debug4("Resource open: {0}", xm_.ResourceUid);
            m_ResourceUid = xm_.ResourceUid;
            this.LinkState = eLinkState.eLinkConnected;

        }

        void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Resource closed: {0}", xm_.ResourceUid);
            this.LinkState = eLinkState.eLinkDisconnected;
            m_ResourceUid = Guid.Empty;
        }

        void HandleMessage(xmDataAvailable xm_)
        {
            // Each delivery is parsed on its own, so the parse sees only the lines contained in
            // this buffer.
            string temp = xm_.Data.GetRangeCopyAsString(0, xm_.Data.Length);
            var frames = getFrame(temp);
            if (frames == null)
                return;
            foreach (var item in frames)
            {
                // Each packet is tagged with the xwmOrder type name and a new message ID before it
                // is persisted to the result queue.
                var asnrm = new xAstmQueueEntry()
                {
                    MessageUid = System.Guid.NewGuid(),
                    Timestamp = System.DateTime.Now,
                    ContainerXwmType = typeof(xwmOrder).AssemblyQualifiedName,
                    Storage = item
                };

                m_ResultQueue.Add(asnrm);
            }
        }

        void HandleMessage(xmError xm_)
        {
            // A transport connection error marks the link disconnected and starts a reconnect.
            // Other transport errors are dropped, and non-transport errors go to the parent.
            if (xm_ is xmTransportError)
            {
                switch ((xm_ as xmTransportError).TransportError)
                {
                    case eTransportError.eConnectionError:
                        this.LinkState = eLinkState.eLinkDisconnected;
                        ConnectToResource();
                        break;
                }
            }
            else
            {
                this.PostToParent(xm_);
            }
            
        }

        /// <summary>
        /// Disk-backed queues stored under DatabaseDir and named after the module: one holds routed
        /// orders, the other holds results waiting for ProcessResult.
        /// </summary>
        DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;
        DiskBackedSyncList<xAstmQueueEntry> m_ResultQueue;
        ThreadProcImpl m_ThreadProcessResult;

        /// <summary>
        /// Waits up to one second for the exit event on each pass, then handles at most one queued
        /// entry, so sending is limited to about one packet per second.
        /// </summary>
        void ProcessResult(ManualResetEvent exitEvent_)
        {
            for (; ; )
            {
                if (exitEvent_.WaitOne(1000))
                {
                    break;
                }

                if (!m_ResultQueue.isEmpty)
                {
                    var data = m_ResultQueue.Next();


                    var buf = new PacketBuffer();
                    // The same serialized bytes are logged as text and sent as the blob.
                    data.Storage.Serialize(buf);
                    var us = buf.GetRangeCopyAsString(0, buf.Length);
                    m_log.Debug4("Sending data to DataServer");
                    m_log.Debug4(us);

                    // Sent from this engine and addressed to the root engine with an empty
                    // recipient ID. The outer routed message carries the data server's ID.
                    var wm = new xwmResults()
                    {
                        SendingEntityUidType = Framework.kvKey.kvModuleUid,
                        SendingEntityUid = ConfigDb.Instance.EngineUid,
                        RecipientEntityUidType = Framework.kvKey.kvRootEngine,
                        RecipientEntityUid = Guid.Empty,
                        SourceDeviceUid = this.ModuleUid,
                        BlobType = Framework.kvKey.kvBinaryStreamWireMessage,
                        BinaryBlob = buf.GetRangeCopy(0, buf.Length)
                    };

                    this.PostToParent(new xmRoutedWireMessage(this.ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, wm));
                }
            }
        }

        public QuaritoShimadzuCSV(xModule module_, xParamDictionary params_, IPluginActivator activator_) :
            base(module_, params_, activator_)
        {
                // The constructor only creates the queues; their stored contents are loaded later
                // in InitializeTranslator.
                m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, this.ModuleName + "-queue.db"));
                m_ResultQueue = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, this.ModuleName + "-Rqueue.db"));
            }

        protected override void InitializeTranslator()
        {
            m_RoutedMsgBuffer.ReadFromDisk();
            m_ResultQueue.ReadFromDisk();
            // The thread starts after both queues are loaded from disk, so entries persisted
            // earlier are sent first.
            m_ThreadProcessResult = ThreadProcImpl.CreateThread(ProcessResult);
        }

        protected override void DestroyTranslator()
        {
            // The finally block runs even after a clean stop, so the final state is always
            // disconnected.
            try
            {
                if (m_ThreadProcessResult != null)
                {
                    m_ThreadProcessResult.Stop();
                    m_ThreadProcessResult.WaitForExit();
                }

                this.LinkState = Framework.eLinkState.eLinkStopped;
            }
            finally
            {
                this.LinkState = Framework.eLinkState.eLinkDisconnected;
            }
        }

        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The dynamic cast picks the HandleMessage overload from the message's runtime type.
            HandleMessage((dynamic) xm_);
        }

        /// <summary>
        /// A run request opens the resource.
        /// </summary>
        void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }

        void HandleMessage(xmDeviceInfoReq xm_)
        {
            // Replies to the parent with this module's identity and description.
            var wm = new xmDeviceInfoAvailable(this.ModuleUid);

            //populate the DevInfo class
            wm.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.kvDataTranslator,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };

            PostToParent(wm);
        }

        void HandleMessage(xmRoutedWireMessage xm_)
        {
            // Only xwmOrder messages are handled. The entry keeps the sender's MessageUid, and a
            // blob that fails to deserialize is logged and dropped.
            if (xm_.xwmMessage is xwmOrder)
            {
                var msg = xm_.xwmMessage as xwmOrder;

                var buf = new PacketBuffer(msg.BinaryBlob, false);
                xAstmStorage astm = new xAstmStorage();
                if (!astm.Deserialize(buf, true))
                {
                    m_log.Error("Unable to deserilize ASTM from " + msg.GetType() + ", " + msg.MessageUid);
                    return;
                }

                var asnrm = new xAstmQueueEntry()
                {
                    ContainerXwmType = msg.GetType().AssemblyQualifiedName,
                    MessageUid = msg.MessageUid,
                    Storage = astm

                };

                m_RoutedMsgBuffer.Add(asnrm);
            }
        }
    }
}       
