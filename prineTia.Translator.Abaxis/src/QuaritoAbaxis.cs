/*
 * Bridges an analyzer speaking ASTM over a connector resource to the host. Connector messages
 * arrive through ReceiveMessage, which picks a HandleMessage overload by runtime type. Incoming
 * bytes go to an xAstm1381Impl, which calls back through the IAstm1381Callback members. Each
 * complete received message is rewritten per patient and order, serialized, and posted as an
 * xwmResults wire message to the data server named in ConfigDb. The link starts on xmRun and comes
 * up once the connector reports the resource open; the stored resource uid used for every device
 * write is cleared on close.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using prineTia.Framework;

namespace prineTia.Translator.Abaxis
{
    public class QuaritoAbaxis : xTranslatorBase, IAstm1381Callback
    {
        void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
        {
        }

        void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
        {
        }

        /// <summary>
        /// Rewrites the received message in place, then serializes and posts it. A processing ID
        /// other than P or Q, or any non-quality order with no results, returns early, so nothing
        /// is posted for that message, even for patients already rewritten.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
        {
            foreach (var pat in storage_.Header.Patients)
            {
                if (storage_.Header.f12_ProcessingID == "P")
                {
                    pat.f36x_PatientType = "00";
                }
                else if (storage_.Header.f12_ProcessingID == "Q")
                {
                    pat.f36x_PatientType = "11";
                }
                else
                {
                    return;
                }

                foreach (var ord in pat.Orders)
                {
                    // Only the first test id is examined. Orders whose code contains "* QUALITY"
                    // are left unchanged but are still serialized and posted below.
                    if (!ord.f05_TestIds[0].c04_TestCode.Contains("* QUALITY"))
                    {
                        // The specimenid parameter defaults to PID3. Any other value takes the
                        // specimen id from the patient's lab id instead of the practice id.
                        if (m_params.ParamString("specimenid", "PID3") == "PID3")
                        {
                            ord.f03_SpecimenIds = new List<string>() { pat.f03_PracticeId };
                        }
                        else
                        {
                            ord.f03_SpecimenIds = new List<string>() { pat.f04_LabId };
                        }
                        ord.f12_ActionCode = "N";//NEW ORDER
                        ord.f16_SpecimenDescriptor.c01_SpecimenType = string.Empty;

                        // Keeps the part before the first colon: "ALB:1" has its colon at index 3
                        // and becomes "ALB". A code without a colon is kept as is. The quality
                        // check above sees the untruncated code.
                        int colonIndex = ord.f05_TestIds[0].c04_TestCode.IndexOf(':');
                        if (colonIndex >= 0)
                        {
                            ord.f05_TestIds[0].c04_TestCode = ord.f05_TestIds[0].c04_TestCode.Substring(0, colonIndex);
                        }

                        if (ord.Results.Count == 0)
                        {
                            // The logged id is the one chosen above by the specimenid parameter.
                            m_log.Error("Sample received with no results: " + ord.f03_SpecimenIds[0]);
                            return;
                        }
                        else
                        {
                            foreach (var res in ord.Results)
                            {
                                // Each result's completion time is copied from the order's
                                // requested time.
                                res.f13_CompletedTimestamp = ord.f07_RequestedOrderedTimestamp;
                            }
                        }
                    }
                }
            }

            var pbt = new PacketBuffer();
            xwmResults wmResult = new xwmResults();
            wmResult.MessageUid = Guid.NewGuid();
            wmResult.SendingEntityUidType = kvKey.KEY_GUID_MODULE;
            wmResult.SendingEntityUid = ConfigDb.Instance.EngineUid;
            wmResult.RecipientEntityUidType = kvKey.KEY_GUID_USER;
            wmResult.RecipientEntityUid = Guid.Empty;
            wmResult.SourceDeviceUid = ModuleUid;
            wmResult.BlobType = kvKey.KEY_BLOB_TYPE_ASTM;
            // Only the first pbt.Length bytes of the serialized buffer become the blob.
            wmResult.BinaryBlob = storage_.Serialize(pbt).GetRangeCopy(0, pbt.Length);
            // Routed from this module to the data server uid in ConfigDb; the recipient user uid
            // is left empty.
            PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, wmResult));
        }

        prineTia.Framework.ILogger IAstm1381Callback.ProvideLogger()
        {
            return m_log;
        }

        string IAstm1381Callback.ProvideModuleName()
        {
            return ModuleName;
        }

        void IAstm1381Callback.SendToDevice(eAstmControlChar val_)
        {
            // Writes target m_ResourceUid, which is Guid.Empty until the resource opens and again
            // after it closes.
            WriteDataToConnector(m_ResourceUid, val_);
        }

        void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_)
        {
            WriteDataToConnector(m_ResourceUid, frameUid_, pb_);
        }

        xAstm1381Impl m_AstmImpl = new xAstm1381Impl();
        VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();
        Guid m_ResourceUid = Guid.Empty;

        public QuaritoAbaxis(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
        {

        }

        protected override void InitializeTranslator()
        {
            m_AstmImpl.Initialize(this);
        }

        protected override void DestroyTranslator()
        {
            try
            {
                // The finally block leaves the link DOWN even if Destroy throws.
                this.LinkState = eLinkState.LINK_DISCONNECTING;
                m_AstmImpl.Destroy();
            }
            finally
            {
                this.LinkState = eLinkState.LINK_DOWN;
            }
        }

        private void ConnectToResource()
        {
            // Only posts the open request. The link becomes UP when the connector answers with
            // xmResourceOpen.
            LinkState = eLinkState.LINK_CONNECTING;
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Connected");
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.LINK_UP;
            // The ASTM layer is set idle only after the resource uid is stored, so its sends go to
            // the open resource.
            m_AstmImpl.AstmLinkState = eAstmLinkState.LINK_IDLE;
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
            if (xm_ is xmTransportError)
            {
                xmTransportError xmErr = xm_ as xmTransportError;
                // A resource failure drops the link without reconnecting. A transport failure
                // drops it and immediately requests the resource again. Other transport errors
                // fall out of the switch and are neither handled nor forwarded.
                switch(xmErr.TransportError)
                {
                    case eTransportError.TERR_RESOURCE_FAILED:
                        LinkState = eLinkState.LINK_DOWN;
                        m_AstmImpl.AstmLinkState = eAstmLinkState.LINK_DISCONNECTED;
                        return;
                    case eTransportError.TERR_TRANSPORT_FAILED:
                        LinkState = eLinkState.LINK_DOWN;
                        m_AstmImpl.AstmLinkState = eAstmLinkState.LINK_DISCONNECTED;
                        ConnectToResource();
                        return;
                }
            }
            else
            {
                // Non-transport errors are passed up to the parent unchanged.
                PostToParent(xm_);
            }
        }

        // new message queue handlers
        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The dynamic cast makes overload resolution happen at run time on the message's
            // actual type, so each message reaches its most specific HandleMessage. A transport
            // error lands in the xmError overload.
            HandleMessage((dynamic)xm_);
        }

        private void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }

        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            var xmDevInfo = new xmDeviceInfoAvailable(ModuleUid);
            // The description comes from the module configuration; the uid and name are this
            // module's own.
            xmDevInfo.DevInfo = new DeviceInfo
            {
                DeviceUid = this.ModuleUid,
                DeviceName = this.ModuleName,
                DeviceDesc = m_module.description,
                DeviceType = kvDeviceType.DEV_QUARITO,

            };

            this.PostToParent(xmDevInfo);
        }


        private void HandleMessage(xmRoutedWireMessage xm_)
        {

        }
    }
}
