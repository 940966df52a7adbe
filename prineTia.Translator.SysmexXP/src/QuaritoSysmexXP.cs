/*
 * Handles an ASTM instrument connection that sends results and refuses downloads. Incoming bytes
 * go to xAstm1381Impl, which calls OnAstmMessageReceived with each decoded message; that callback
 * rewrites specimen ids, test codes and flags, then posts the serialized storage to the data
 * server. The impl writes acknowledgements and frames back through the SendToDevice callbacks,
 * using m_ResourceUid from the last xmResourceOpen. Resource and transport messages keep LinkState
 * and the impl's link state in step, and incoming orders are answered with an error status.
 */
using System;
using System.IO;
using System.Linq;
using prineTia.Framework;

namespace prineTia.Translator.SysmexXP
{
     public class QuaritoSysmexXP : xTranslatorBase, IAstm1381Callback
    {
        #region member data

        // impl classes
        private xAstm1381Impl m_AstmImpl = new xAstm1381Impl();

        /// <summary>
        /// Disk-backed list stored as the module name plus "-queue.db" in the database directory;
        /// it is created in the constructor and loaded in InitializeTranslator.
        /// </summary>
        DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;

        // Queues
        SyncList<xAstmQueueEntry> m_DeviceMsgQue = new SyncList<xAstmQueueEntry>();
        /// <summary>
        /// Set when the resource opens and cleared on close; both SendToDevice callbacks write to
        /// it.
        /// </summary>
        Guid m_ResourceUid = Guid.Empty;
        #endregion
        #region IAstm1381Callback Implementation
        void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
        {
        }

        void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
        {
        }

        /// <summary>
        /// Messages that contain any query record are neither processed nor forwarded; all others
        /// are rewritten in place and then posted.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
        {
            if(storage_.Header.Queries.FirstOrDefault() == null)
            {
                m_log.Debug("ASTM CallBack");
                storage_.Header.f12_ProcessingID = "P";
                storage_.Header.f14_Timestamp = DateTime.Now;
                foreach (xAstmPatient patient in storage_.Header.Patients)
                {

                    foreach (xAstmOrder order in patient.Orders)
                    {
                        // Action code Q marks a control sample. If allow_control is false, the
                        // callback returns at once and nothing from this message is posted.
                        if(order.f12_ActionCode == "Q")
                        {
                            m_log.Debug("QC Sample Received: " + order.f12_ActionCode);
                            if(!m_params.ParamBool("allow_control", "true"))
                            {
                                m_log.Debug1("Ignoring QC Sample");
                                return;
                            }
                            patient.f36x_PatientType = "11";
                            //move 3rd segment of pipedids to labid
                            String qpipes = order.f04_InstumentSpecimenIds[2].Trim();
                            // The id needs at least 5 characters, because the lab id starts after
                            // the first 4.
                            if(qpipes.Length < 5)
                            {
                                m_log.Error("Invalid QC ID Received: " + qpipes);
                                return;
                            }
                            // Example: a third component "QC-L123" yields lab id "123", which is
                            // padded to nine characters and trimmed back to "123". The specimen id
                            // is then a ten-digit MMddHHmmss stamp followed by "123". Longer ids
                            // keep only the first nine characters after the prefix.
                            String qpipe = qpipes.Substring(4);
                            patient.f04_LabId = qpipe;
                            if (qpipe.Length<9)
                                qpipe = qpipe.PadRight(9, ' ');
                            String xxx = DateTime.Now.ToString("MMddHHmmss") + qpipe.Substring(0, 9).Trim();
                            order.f03_SpecimenIds.Clear();
                            order.f03_SpecimenIds.Add(xxx);
                            order.f04_InstumentSpecimenIds.Clear();
                        }
                        else
                        {
                            // For patient samples, the third instrument specimen id component
                            // replaces the first specimen id, so both lists must already hold
                            // those entries.
                            order.f03_SpecimenIds[0] = order.f04_InstumentSpecimenIds[2].Trim();
                            order.f04_InstumentSpecimenIds.Clear();
                        }
                        // The instrument's test ids are replaced by one CBC test, which is passed
                        // to xAstmUtil.mapTest for this module.
                        order.f05_TestIds.Clear();
                        xAstmTestInfo ttpm = new xAstmTestInfo(storage_);
                        ttpm.c04_TestCode = "CBC";
                        ttpm.c02_TestName = "Complete Blood Count";
                        xAstmUtil.mapTest(storage_, order, this.m_module.module_name, ttpm);
                        order.f16_SpecimenDescriptor.c01_SpecimenType = "BLD";
                        order.f23_ResultsReportTimestamp = DateTime.Now;
                        foreach (xAstmResult ar in order.Results)
                        {
                            // Each result's test code is taken from the first extra component of
                            // its test id, and a W abnormal flag becomes A.
                            ar.f03_TestIds[0].c04_TestCode = ar.f03_TestIds[0].ExtraComps[0];
                            if (ar.f07_ResultAbnormal[0] == "W")
                                ar.f07_ResultAbnormal[0] = "A";
                            ar.f09_ResultStatus = "F";
                            ar.f11_PerformingTech = ar.f11_PerformingTech.Trim();
                            // Result value mapping runs unless use_result_map is false.
                            if (m_params.ParamBool("use_result_map", "True"))
                                xAstmUtil.mapReplaceResult(this.m_module.module_name, ar);
                        }
                    }
                }
                PacketBuffer storage_xbuf = new PacketBuffer();
                m_log.Debug("Creating Results Message for DS");
                xwmResults msg2 = new xwmResults();
                msg2.MessageUid = Guid.NewGuid();
                msg2.SendingEntityUidType = kvKey.SrcExternal;
                msg2.SendingEntityUid = ConfigDb.Instance.EngineUid;
                msg2.RecipientEntityUidType = kvKey.DstUnspec;
                msg2.RecipientEntityUid = Guid.Empty;
                msg2.SourceDeviceUid = ModuleUid;
                xwmResults results_ = msg2;
                results_.BlobType = kvKey.XmlStorage;
                // Serialize fills storage_xbuf, and the blob takes a copy of its bytes.
                results_.BinaryBlob = storage_.Serialize(storage_xbuf).GetRangeCopy(0, storage_xbuf.Length);
                // Results always go to the data server configured in ConfigDb; no routes are
                // consulted.
                PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, results_));


                
            }
        }

        ILogger IAstm1381Callback.ProvideLogger()
        {
            return m_log;
        }

        String IAstm1381Callback.ProvideModuleName()
        {
            return ModuleName;
        }

        /// <summary>
        /// Control characters and frames from the ASTM impl are written to the open resource; after
        /// a close the id is Guid.Empty.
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


        private void ConnectToResource()
        {
            // LinkState stays LISTENING until the connector reports the resource open.
            LinkState = eLinkState.LISTENING;
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Connected");
            m_ResourceUid = xm_.ResourceUid;
            // Both the module link state and the ASTM link state become CONNECTED, so the impl can
            // exchange frames.
            LinkState = eLinkState.CONNECTED;
            m_AstmImpl.AstmLinkState = eAstmLinkState.CONNECTED;
         }

        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            m_ResourceUid = Guid.Empty;
        }

        private void HandleMessage(xmDataAvailable xm_)
        {
            m_AstmImpl.HandleNewData(xm_.Data);
        }

        private void HandleMessage(xmError xm_)
        {
            // The transport errors CLOSED and CONNECTION_FAILED reset both link states. Other
            // transport errors are dropped, and non-transport errors are passed to the parent.
            if (xm_ is xmTransportError)
            {
                xmTransportError tpe = xm_ as xmTransportError;
                switch (tpe.TransportError)
                {
                    case eTransportError.CLOSED:
                        {
                            LinkState = eLinkState.IDLE;
                            m_AstmImpl.AstmLinkState = eAstmLinkState.UNINITALIZED;
                            break;
                        }
                    case eTransportError.CONNECTION_FAILED:
                        {
                            LinkState = eLinkState.IDLE;
                            m_AstmImpl.AstmLinkState = eAstmLinkState.UNINITALIZED;
                            break;
                        }
                }
            }
            else
            {
                PostToParent(xm_);
            }
        }

        public override void ReceiveMessage(xmIMessage xm_)
        {
            // Dynamic dispatch selects the HandleMessage overload for the runtime message type.
            HandleMessage((dynamic)xm_);
        }

        private void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }

        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable xm = new xmDeviceInfoAvailable(ModuleUid);
            xm.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.ASTM,
                DeviceName = ModuleName,
                DeviceDesc = this.m_module.description
            };
            PostToParent(xm);
        }
        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            if (xm_.xwmMessage is xwmOrder)
            {
                xwmOrder hwm = (xwmOrder)xm_.xwmMessage;
                // Orders cannot be sent to the instrument, so each one is answered with a
                // TransmitError status; other routed messages are ignored.
                SendStatusMessage(hwm.MessageUid, kvStatusCode.TransmitError, "Download not supported by Instrument", kvErrorCode.NoError);
                return;
            }
        }

        void ProcessDeviceQue()
        {
            
        }

        #region Base Class Overrides
        public QuaritoSysmexXP(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db"));
        }

        protected override void InitializeTranslator()
        {
            // The queue is loaded from disk before the ASTM impl receives this object as its
            // callback.
            m_RoutedMsgBuffer.ReadFromDisk();
            m_AstmImpl.Initialize(this);
        }

        protected override void DestroyTranslator()
        {
            try
            {
                // LinkState shows SHUTTING_DOWN while the impl is destroyed and is set to IDLE
                // afterwards, even if Destroy throws.
                LinkState = eLinkState.SHUTTING_DOWN;
                m_AstmImpl.Destroy();
            }
            finally
            {
                LinkState = eLinkState.IDLE;
            }
        }
        #endregion Base Class Overrides
    }
}
