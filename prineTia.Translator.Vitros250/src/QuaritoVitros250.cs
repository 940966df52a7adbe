/*
 * Links an ASTM 1381 analyzer to the routed message system in both directions. Routed orders are
 * deserialized into ASTM storage and held in a disk-backed buffer until the device sends a query;
 * matching orders then move to an in-memory device queue. ProcessDeviceQue takes one entry from
 * that queue per call, and each completed send calls it again. Other device messages get their
 * action codes, specimen types and abnormal flags rewritten, then are serialized and posted as
 * results to the data server. Incoming messages reach HandleMessage overloads by runtime type, and
 * link state follows resource open and close events, reconnecting unless the link is being
 * terminated.
 */
#define _BC_IPADDR_
using System;
using System.Collections.Generic;
using prineTia.Framework;
using System.Linq;
using static prineTia.Framework.ConfigDbBase<prineTia.Framework.ConfigDb>;
using System.IO;

namespace prineTia.Translator.Vitros250
{
    public class QuaritoVitros250 : xTranslatorBase, IAstm1381Callback
    {
        /// <summary>
        /// Protocol engine for the device link; it calls back into this class through
        /// IAstm1381Callback once InitializeTranslator passes it this instance.
        /// </summary>
        private xAstm1381Impl m_AstmImpl = new xAstm1381Impl();
        /// <summary>
        /// Orders released by a device query and waiting to be sent; this queue is not persisted.
        /// </summary>
        private SyncList<xAstmQueueEntry> m_DeviceMsgQue = new SyncList<xAstmQueueEntry>();
        /// <summary>
        /// Routed orders waiting for a device query, stored in a per-module file under the database
        /// directory.
        /// </summary>
        private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;

        /// <summary>
        /// Set when the resource opens and reset to Empty when it closes; both SendToDevice
        /// overloads write to it.
        /// </summary>
        private Guid m_ResourceUid = Guid.Empty;

        public QuaritoVitros250(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(Instance.DatabaseDir, ModuleName + "-queue.db"));
        }

        #region QUARITO API
        protected override void InitializeTranslator()
        {
            // Buffered orders are reloaded before the ASTM engine starts, so a query arriving
            // after a restart can still match them.
            m_RoutedMsgBuffer.ReadFromDisk();
            m_AstmImpl.Initialize(this);
        }

        protected override void DestroyTranslator()
        {
            try
            {
                // LINKTERM is set before Destroy so a resulting close event does not reconnect;
                // the finally block leaves the link OFFLINE even if Destroy throws.
                LinkState = eLinkState.LINKTERM;
                m_AstmImpl.Destroy();
            }
            finally
            {
                LinkState = eLinkState.OFFLINE;
            }
        }
        #endregion

        #region IAstm1381Callback (Implementation)
        void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
        {
            // A completed send pulls the next queued order, so sending continues until the device
            // queue is empty.
            ProcessDeviceQue();
        }

        /// <summary>
        /// Nothing is retried here and the device queue is not advanced.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
        {
        }

        void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
        {
            // Only the first query record is considered.
            xAstmQuery query = storage_.Header.Queries.FirstOrDefault();
            //--  Query Message: queue for device ----
            if (query != null)
            {
                // Only entries that came from order messages are candidates.
                var queued_msgs = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName);
                foreach (var queued in queued_msgs)
                {
                    var storage = queued.Storage;
                    var astmHeader = storage.Header;
                    bool matched = false;
                    foreach (var patient in astmHeader.Patients)
                        foreach (var order in patient.Orders)
                        {
                            // A whole buffered entry matches if the query asks for all, or if any
                            // one of its orders contains the queried specimen id; all of that
                            // entry's patients are then released together.
                            if (query.f03_StartingRangeId.fAll || order.ContainsSpecimen(query.f03_StartingRangeId.c02_SpecimenId))
                            {
                                matched = true;
                            }
                        }
                    if (matched)
                    {
                        // The entry moves from the persisted buffer to the device queue, so it
                        // cannot be released by a second query.
                        m_DeviceMsgQue.Add(queued);
                        m_RoutedMsgBuffer.Remove(queued);
                    }
                }
                // Sending starts here, and the return keeps the query from being forwarded as
                // results.
                ProcessDeviceQue();
                return;
            }

            //-- translate for Connex ---
            foreach (var patient in storage_.Header.Patients)
                foreach (var order in patient.Orders)
                {
                    string action_code = order.f12_ActionCode;
                    // Any action code other than A, C or N, including an empty one, is forced to
                    // N.
                    if (action_code != "A" && action_code != "C" && action_code != "N")
                        order.f12_ActionCode = "N";
                    string specimen = string.Empty;
                    // Numeric specimen codes 4 to 8 become mnemonics, the reverse of the mapping
                    // in ProcessDeviceQue; other values are left unchanged.
                    switch (order.f16_SpecimenDescriptor.c01_SpecimenType)
                    {
                        case "4": specimen = "SRM"; break;
                        case "5": specimen = "PLA"; break;
                        case "6": specimen = "URN"; break;
                        case "7": specimen = "BLD"; break;
                        case "8": specimen = "AMN"; break;
                    }
                    if (specimen.Length > 0)
                        order.f16_SpecimenDescriptor.c01_SpecimenType = specimen;
                    foreach (var result in order.Results)
                    {
                        // A first value of "NO RESULT", in any case, clears every value of that
                        // result.
                        if (result.f04_ResulValues.Count > 0 && string.Compare(result.f04_ResulValues[0], "NO RESULT", ignoreCase: true) == 0)
                            result.f04_ResulValues.Clear();

                        // The flag code is read from the second component, so results with fewer
                        // than three components are logged and left unchanged.
                        if (result.f07_ResultAbnormal.Count < 3)
                        {
                            m_log.Error("result.f07_ResultAbnormal.Count < 3");
                            continue;
                        }
                        specimen = string.Empty;
                        // The variable is reused for the abnormal flag: for example "7" gives
                        // "HH", "5" and "6" both give "<", "0" and "3" give an empty flag, and any
                        // unlisted code gives "A".
                        switch (result.f07_ResultAbnormal[1]) 
                        {
                            case "1":
                                specimen = "H";
                                break;
                            case "2":
                                specimen = "L";
                                break;
                            case "4":
                                specimen = ">";
                                break;
                            case "5":
                                specimen = "<";
                                break;
                            case "6":
                                specimen = "<";
                                break;
                            case "7":
                                specimen = "HH";
                                break;
                            case "8":
                                specimen = "LL";
                                break;
                            case "0":
                            case "3":
                                break;
                            default:
                                specimen = "A";
                                break;
                        }
                        // The component list is replaced by the single mapped flag, which may be
                        // an empty string.
                        result.f07_ResultAbnormal.Clear();
                        result.f07_ResultAbnormal.Add(specimen);
                    }
                }
            //--- Results:
            var buffer = new PacketBuffer();
            // The whole rewritten storage, every patient included, travels as one results message.
            var msg = new xwmResults();
            msg.MessageUid = Guid.NewGuid();
            msg.SendingEntityUidType = kvKey.xModule;
            msg.SendingEntityUid = ConfigDbBase<ConfigDb>.Instance.EngineUid;
            msg.RecipientEntityUidType = kvKey.prineTia;
            msg.RecipientEntityUid = Guid.Empty;
            msg.SourceDeviceUid = ModuleUid;
            msg.BlobType = kvKey.xAstm;
            // Only the bytes written by Serialize, up to buffer.Length, are copied into the blob.
            msg.BinaryBlob = storage_.Serialize(buffer).GetRangeCopy(0, buffer.Length);
            // Results are routed to the data server.
            PostToParent(new xmRoutedWireMessage(ModuleUid, Instance.QuaritoDataServerUid, msg));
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
            // Control characters and frames go to the resource recorded when it opened.
            WriteDataToConnector(m_ResourceUid, val_);
        }

        void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_)
        {
            WriteDataToConnector(m_ResourceUid, frameUid_, pb_);
        }
        #endregion

        #region Messaging

        private void ConnectToResource()
        {
            LinkState = eLinkState.CONNECTING;
            // The answer arrives later as xmResourceOpen, and only then are both link states set
            // to CONNECTED.
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Connected");
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.CONNECTED;
            m_AstmImpl.AstmLinkState = eAstmLinkState.CONNECTED;
        }
        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            m_ResourceUid = Guid.Empty;
            m_AstmImpl.AstmLinkState = eAstmLinkState.DISCONNECTED;
            // An unexpected close reconnects, but during teardown the link goes OFFLINE instead.
            if (LinkState != eLinkState.LINKTERM)
                ConnectToResource();
            else
                LinkState = eLinkState.OFFLINE;
        }
        private void HandleMessage(xmDataAvailable xm_)
        {
            m_log.BinaryDump("Received bytes:", xm_.Data.RawUnsafeBuffer, xm_.Data.Length);
            // Handle il din AstmImpl to keep the ASTM spec but transasct without a CommEngine instance.
            m_AstmImpl.HandleNewData(xm_.Data);
        }
        private void HandleMessage(xmError xm_)
        {
            // For transport errors, only the not-configured and not-operational cases change
            // state; any other transport error is dropped and not forwarded.
            if (xm_ is xmTransportError)
            {
                var err = xm_ as xmTransportError;
                switch (err.TransportError)
                {
                    case eTransportError.RESOURCE_NOT_CONFIG:
                    case eTransportError.RESOURCE_NOT_OPERATIONAL:
                        LinkState = eLinkState.OFFLINE;
                        m_AstmImpl.AstmLinkState = eAstmLinkState.DISCONNECTED;
                        return;
                }
            }
            else
                PostToParent(xm_);  //--- Post all non-transport errors up to the parent for further determination/handling
        }
        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The cast to dynamic picks the HandleMessage overload that matches the runtime type;
            // a message type with no matching overload throws a runtime binder exception.
            HandleMessage((dynamic)xm_);    // Use some Dynam magic here to make this simpler
        }
        private void HandleMessage(xmRun xm_)
        {
            // Run only starts the connection; link states change once the resource reports open.
            ConnectToResource();
        }
        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable msg = new xmDeviceInfoAvailable(ModuleUid);
            msg.DevInfo = new DeviceInfo
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.BloodChemAnalyzer,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };
            PostToParent(msg);
        }

        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            // Only order messages are handled; other routed messages are ignored.
            if (xm_.xwmMessage is xwmOrder)
            {
                //--- queue for latter ... depends on timing of requesting device
                var order = xm_.xwmMessage as xwmOrder;
                var buffer = new PacketBuffer(order.BinaryBlob, false);
                xAstmStorage storage = new xAstmStorage();
                // An undeserializable order is logged and dropped, so it is never buffered.
                if (!storage.Deserialize(buffer, true))
                {
                    m_log.Error("Unable to deserilize ASTM from " + order.GetType()?.ToString() + ", " + order.MessageUid.ToString());
                    return;
                }
                xAstmQueueEntry entry = new xAstmQueueEntry
                {
                    ContainerXwmType = order.GetType().AssemblyQualifiedName,     // Model using this information to know what to do with the raw message on dequeue
                    MessageUid = order.MessageUid,              // For debugging purposes
                    Storage = storage
                };
                // The entry waits in the persisted buffer until a device query matches it.
                m_RoutedMsgBuffer.Add(entry);
            }
        }

        private void ProcessDeviceQue()
        {
            var msg = m_DeviceMsgQue.Next();
            // An empty queue ends the send chain started by a query.
            if (msg == null)
                return;
            // Only order entries are passed to the device; other entry types are not sent.
            if (msg.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName)
            {
                foreach (var patient in msg.Storage.Header.Patients)
                {
                    foreach (var doc in patient.f14_Physicians)
                        doc.c01_ID = string.Empty;  //--- int parsing error in the device, so blank out for now... 
                    foreach (var order in patient.Orders)
                    {
                        //--- Do some fixup for the target application
                        bool add1 = true;
                        // The first test code gets a "1.0+" prefix, and every code gets a "+1.0"
                        // suffix: tests GLU and BUN become "1.0+GLU+1.0" and "BUN+1.0". Extra
                        // components are cleared.
                        foreach (var tst in order.f05_TestIds)
                        {
                            if (add1)
                            {
                                tst.c04_TestCode = "1.0+" + tst.c04_TestCode;
                                add1 = false;
                            }
                            tst.c04_TestCode += "+1.0";
                            tst.ExtraComps.Clear();
                        }
                        string specimen = string.Empty;
                        // Mnemonics map back to numeric codes, and unlike the inbound mapping, any
                        // unmapped type becomes an empty string.
                        switch (order.f16_SpecimenDescriptor.c01_SpecimenType)
                        {
                            case "SRM": specimen = "4"; break;
                            case "PLA": specimen = "5"; break;
                            case "URN": specimen = "6"; break;
                            case "BLD": specimen = "7"; break;
                            case "AMN": specimen = "8"; break;
                        }
                        order.f16_SpecimenDescriptor.c01_SpecimenType = specimen;
                    }
                }
                // Completion of this send comes back through OnAstmMessageSent, which takes the
                // next entry.
                m_AstmImpl.QueMessageToDevice(msg.Storage);
            }
        }
        #endregion
    }
}
