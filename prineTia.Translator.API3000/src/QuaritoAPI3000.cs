/*
 * Turns delimited text from a device resource into ASTM result records and forwards them to the
 * data server. On xmRun the translator asks to open its resource, and xmResourceOpen marks the
 * link active. Each xmDataAvailable text block is parsed by getFrame into one ASTM storage per
 * sample ID and queued in a disk-backed result queue. A background thread polls that queue and
 * posts each entry as an xwmResults routed message. Incoming xwmOrder messages are decoded and
 * kept in a second disk-backed queue, and both queues are loaded from disk before the thread
 * starts.
 */
using System;
using System.Collections.Generic;
using Microsoft.CSharp;
using System.Threading;
using prineTia.Framework;
using System.IO;

namespace prineTia.Translator.API3000
{
    public class QuaritoAPI3000 : prineTia.Framework.xTranslatorBase
    {
        /// <summary>
        /// Default column names; the header dictionary starts with them mapped to positions 0 to 7,
        /// which are used when a data block's header row does not name a column.
        /// </summary>
        public class eHeader
        {
            public const String eSample = "Sample ID";
            public const String eTimestamp = "Acquisition Date";
            public const String eAnalyte = "Analyte Name";
            public const String eConcentration = "Concentration";
            public const String eResult = "Result";
            public const String eLowerLimit = "Lower Limit";
            public const String eUpperLimit = "Upper Limit";
            public const String eUnits = "Units";
        }
        public class eTypeOfSample
        {
            
            public const String eUnknown = "Unknown";
            public const String eControl = "Control";
            public const String eStandard = "Standard(Calc.Point)";
        }
        PacketBuffer Buffer = new PacketBuffer();
        PacketBuffer m_pb = new PacketBuffer();
        private List<xAstmStorage> astmPackets;
        private List<Samples> sampleList;
        /// <summary>
        /// Column name to field index; getFrame overwrites entries from each block's header row,
        /// and the mapping persists across calls.
        /// </summary>
        Dictionary<string, int> header = new Dictionary<string, int>
        {
            {eHeader.eSample, 0 },
            { eHeader.eTimestamp, 1 },
            { eHeader.eAnalyte, 2 },
            { eHeader.eConcentration, 3 },
            { eHeader.eResult, 4 },
            { eHeader.eLowerLimit, 5 },
            { eHeader.eUpperLimit, 6 },
            { eHeader.eUnits, 7 }
        };
        /// <summary>
        /// Splits the text on carriage returns after dropping line feeds. Lines with fewer than
        /// eight fields, including blank ones, are skipped. The first qualifying line of each call
        /// is taken as the header row.
        /// </summary>
        private List<xAstmStorage> getFrame(String data_)
        {
            sampleList = new List<Samples>();
            data_ = data_.Replace("\n", "");
            var i = 0;
            foreach (var s in data_.Split('\r'))
            {
                if (s == null)
                {
                    this.m_log.Error("Invalid Data Format");
                    return null;
                }
                char delimiter;
                // The delimiter comes from the field_delimiter parameter: "Tab" gives a tab,
                // "Comma" or an unset value gives a comma, and any other value gives a space.
                switch (this.m_params.ParamString("field_delimiter", "Comma"))
                {
                    case "Tab":
                        delimiter = '\t';
                        break;
                    case "Comma":
                        delimiter = ',';
                        break;
                    default:
                        delimiter = ' ';
                        break;
                }
                var items = s.Split(delimiter);
                if (items.Length >= 8)
                {
                    Samples samples;
                    

                    if (i == 0)
                    {
                        int count = 0;
                        foreach(var item in items)
                        {
                            // Each header cell maps to its position, so columns may come in any
                            // order. Example: with "Analyte Name" in column 0, analyte values are
                            // read from items[0]. An unknown name is added as a new key, and a
                            // repeated name keeps its last position.
                            header[item] = count++;
                        }
                        i++;
                    }
                    else
                    {
                        // Rows are grouped by sample ID. Two rows for "S1" with analytes A and B
                        // give one Samples object holding two results, and later one storage with
                        // two orders.
                        samples = sampleList.Find(existing => existing.sampleID == items[this.header[eHeader.eSample]]);
                        if (samples == null)
                        {
                            samples = new Samples(items[this.header[eHeader.eSample]]);
                            samples.sampleType = eTypeOfSample.eUnknown;
                            sampleList.Add(samples);
                        }
                        var result = new ResultList();
                        result.analyte = items[this.header[eHeader.eAnalyte]];
                        result.concentration = items[this.header[eHeader.eConcentration]];
                        result.result = items[this.header[eHeader.eResult]];
                        result.timestamp = DateTime.MinValue;
                        // If the acquisition date cannot be parsed, the current local time is used
                        // instead.
                        if(!DateTime.TryParse(items[this.header[eHeader.eTimestamp]], out result.timestamp))
                        {
                            result.timestamp = DateTime.Now;
                        }
                            result.upperlimit = items[this.header[eHeader.eUpperLimit]];
                        result.lowerlimit = items[this.header[eHeader.eLowerLimit]];
                        result.units = items[this.header[eHeader.eUnits]];
                        samples.resultList.Add(result);
                        
                    }
                }
            }
            // Create Astm
            astmPackets = new List<xAstmStorage>();
            // Each sample becomes its own ASTM storage: a header, one patient with sequence 1 and
            // the sample ID as lab ID, and one order per result numbered from 1. Each order
            // carries a single final ("F") result whose value is the concentration column.
            foreach(var sample in sampleList)
            {
                xAstmStorage storage = new xAstmStorage();
                // This local header shadows the column-index field for the rest of the loop.
                xAstmHeader header = new xAstmHeader(storage);
                storage.Header = header;
                xAstmPatient patient = new xAstmPatient(storage);
                patient.f02_SequenceNr = 1;
                patient.f04_LabId = sample.sampleID;
                header.Patients.Add(patient);
                int count = 1;
                foreach (var result in sample.resultList)
                {
                    xAstmOrder order = new xAstmOrder(storage);
                    order.f02_SequenceNr = count++;
                    order.f05_TestIds.Add(new xAstmTestInfo(storage) { c02_TestName = result.analyte, c04_TestCode = result.analyte });
                    order.f03_SpecimenIds.Add(sample.sampleID);
                    order.f23_ResultsReportTimestamp = result.timestamp;
                    patient.Orders.Add(order);
                    xAstmResult orderResult = new xAstmResult(storage);
                    orderResult.f02_SequenceNr = 1;
                    orderResult.f03_TestIds.Add(new xAstmTestInfo(storage) { c02_TestName = result.analyte, c04_TestCode = result.analyte });
                    orderResult.f04_ResulValues.Add(result.concentration);
                    orderResult.f05_Units = result.units;
                    orderResult.f09_ResultStatus = "F";
                    orderResult.f13_CompletedTimestamp = result.timestamp;
                    order.Results.Add(orderResult);
                }
                astmPackets.Add(storage);
            }
            return astmPackets;

        }
       
        /// <summary>
        /// The link stays pending until an xmResourceOpen reply sets it active.
        /// </summary>
        private void ConnectToResource()
        {
            this.LinkState = eLinkState.LINK_PENDING;
            this.m_Connector.Post(new xmOpenResource(this.ModuleUid));
        }
        /// <summary>
        /// The whole buffer is decoded as one string. Each per-sample storage is queued with a
        /// fresh message id and tagged with the xwmOrder type name.
        /// </summary>
        void HandleMessage(xmDataAvailable xm_)
        {
            String str = xm_.Data.GetRangeCopyAsString(0, xm_.Data.Length);

            var astmFrame = this.getFrame(str);
            foreach (var item in astmFrame)
            {
                xAstmQueueEntry entry = new xAstmQueueEntry() { MessageUid = Guid.NewGuid(), Timestamp = DateTime.Now, ContainerXwmType = typeof(xwmOrder).AssemblyQualifiedName, Storage = item };
                m_ResultQueue.Add(entry);
            }
           
        }
        #region MessageHanding
        /// <summary>
        /// A TRANSPORT_ERROR_OTHER marks the link inactive and immediately requests the resource
        /// again. Every other error, transport or not, is passed up to the parent.
        /// </summary>
        void HandleMessage(xmError xm_)
        {
            if (xm_ is xmTransportError)
            {
                var message = xm_ as xmTransportError;
                switch (message.TransportError)
                {
                    case eTransportError.TRANSPORT_ERROR_OTHER:
                        {
                            this.LinkState = eLinkState.LINK_INACTIVE;
                            ConnectToResource();
                        }
                        break;
                    default:
                        this.PostToParent(xm_);
                        break;

                }

            }
            else
            {
                this.PostToParent(xm_);
            }
        }
        DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;
        DiskBackedSyncList<xAstmQueueEntry> m_ResultQueue;
        /// <summary>
        /// Waits up to one second for the exit event between passes, and returns once it is
        /// signalled. Each pass takes at most one entry from Next(), so a backlog drains at about
        /// one entry per second. The entry is serialized, logged as text, and sent as a results
        /// blob to the data server UID from ConfigDb.
        /// </summary>
        private void ProcessResult(ManualResetEvent exitEvent_)
        {
            while (!exitEvent_.WaitOne(1000))
            {
                if (m_ResultQueue.isEmpty) continue;
                var resultEntry = m_ResultQueue.Next();
                PacketBuffer result = new PacketBuffer();
                resultEntry.Storage.Serialize(result);
                String mResult = result.GetRangeCopyAsString(0, result.Length);
                this.m_log.Debug4("Sending data to DataServer");
                this.m_log.Debug4(mResult);
                
                var message = new xwmResults()
                {
                    SendingEntityUidType = kvKey.GUID__APPLICATION,
                    SendingEntityUid = ConfigDb.Instance.EngineUid,
                    RecipientEntityUidType = kvKey.GUID__CONNECTION,
                    RecipientEntityUid = Guid.Empty,
                    SourceDeviceUid = this.ModuleUid,
                    BlobType = kvKey.WBSENDER__RESULTS,
                    BinaryBlob = result.GetRangeCopy(0, result.Length)
                };
                PostToParent(new xmRoutedWireMessage(this.ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, message));
            }
        }

        
        #endregion

        #region Dynamic packet handler
        /// <summary>
        /// The cast to dynamic picks the HandleMessage overload matching the message's runtime
        /// type.
        /// </summary>
        public override void ReceiveMessage(xmIMessage xm_)
        {
            this.HandleMessage((dynamic)xm_);
        }
        void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }
        void HandleMessage(xmResourceOpen xm_)
        {

            this.m_log.Debug4("Resource open: {0}", xm_.ResourceUid);
            m_ResourceUid = xm_.ResourceUid;

            this.LinkState = eLinkState.LINK_ACTIVE;

        }

        void HandleMessage(xmResourceClosed xm_)
        {

            this.m_log.Debug4("Resource closed: {0}", xm_.ResourceUid);

            this.LinkState = eLinkState.LINK_INACTIVE;
            m_ResourceUid = Guid.Empty;
        }

        void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable result = new xmDeviceInfoAvailable(this.ModuleUid);
            result.DevInfo = new DeviceInfo() { DeviceUid = this.ModuleUid, DeviceType = kvDeviceType.DT_DATA_TRANSLATOR, DeviceName = this.ModuleName, DeviceDesc = this.m_module.description };

            this.PostToParent(result);
        }
        private Guid m_ResourceUid = Guid.Empty;
        /// <summary>
        /// Only xwmOrder messages are handled. Their blob is decoded into an ASTM storage, and a
        /// decode failure is logged and the message dropped. A decoded order is queued under its
        /// original message id and type name.
        /// </summary>
        void HandleMessage(xmRoutedWireMessage xm_)
        {
            if (xm_.xwmMessage is xwmOrder)
            {
                var mOrder = xm_.xwmMessage as xwmOrder;
                var mBufferItem = new xAstmStorage();
                PacketBuffer buf = new PacketBuffer(mOrder.BinaryBlob, false);
                if (mBufferItem.Deserialize(buf, true) == false)
                {
                    this.m_log.Error("Unable to deserilize ASTM from " + mOrder.GetType().ToString() + ", " + mOrder.MessageUid.ToString());
                    return;
                }

                xAstmQueueEntry mQueueEntry = new xAstmQueueEntry()
                {
                    ContainerXwmType = mOrder.GetType().AssemblyQualifiedName,
                    MessageUid = mOrder.MessageUid,
                    Storage = mBufferItem
                };

                this.m_RoutedMsgBuffer.Add(mQueueEntry);
            }
        }

        #endregion

        ThreadProcImpl m_ThreadProcessResult;

        /// <summary>
        /// Both queue files are named after ModuleName with "-queue.db" and "-Rqueue.db" suffixes
        /// inside the configured database directory.
        /// </summary>
        public QuaritoAPI3000(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
        {

            this.m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(this.m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, this.ModuleName + "-queue.db"));
            this.m_ResultQueue = new DiskBackedSyncList<xAstmQueueEntry>(this.m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, this.ModuleName + "-Rqueue.db"));

        }

        /// <summary>
        /// Loading both queues before creating the thread means entries already on disk are present
        /// when ProcessResult starts polling.
        /// </summary>
        protected override void InitializeTranslator()
        {

            this.m_RoutedMsgBuffer.ReadFromDisk();
            this.m_ResultQueue.ReadFromDisk();
            m_ThreadProcessResult = ThreadProcImpl.CreateThread(this.ProcessResult);
        }

        /// <summary>
        /// Stop signals the worker, and WaitForExit(-1) waits with no timeout. The finally block
        /// leaves the link inactive even if stopping throws.
        /// </summary>
        protected override void DestroyTranslator()
        {
            try
            {
                if (m_ThreadProcessResult != null)
                {
                    m_ThreadProcessResult.Stop();
                    m_ThreadProcessResult.WaitForExit(-1);

                }

                this.LinkState = eLinkState.LINK_RELEASED;
            }
            finally
            {
                this.LinkState = eLinkState.LINK_INACTIVE;
            }
        }



        /// <summary>
        /// Results grouped under one sample ID; getFrame always sets sampleType to Unknown.
        /// </summary>
        private class Samples
        {
            public string sampleType;
            public string sampleID;
            public List<ResultList> resultList;
            public Samples(String sid)
            {
                this.sampleID = sid;
                resultList = new List<ResultList>();
            }
        }
        /// <summary>
        /// One parsed row, with every field except the timestamp kept as the raw text from the
        /// column.
        /// </summary>
        private class ResultList
        {
           
            public string analyte;
            public DateTime timestamp;
            public string result;
            public string concentration;
            public string lowerlimit;
            public string upperlimit;
            public string units;
        }
    }
}
