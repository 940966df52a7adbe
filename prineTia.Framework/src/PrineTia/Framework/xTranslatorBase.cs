/*
 * Base of the translator plug-ins: loads the translator's connector (the module whose parent is
 * the translator) with the translator as its parent, writes data to it, tells the data server the
 * status of the messages it handles and raises OnPacketSent when the connector has sent a packet.
 */
using System;

namespace prineTia.Framework
{
    public abstract class xTranslatorBase : xPluginBase
    {
        protected xIPlugin m_Connector;

        public eLinkState LinkState { get; set; }
        public event Action<Guid> OnPacketSent;

        protected xTranslatorBase(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
        }

        public override void Initialize(xIMessageQueHandler parent_)
        {
            base.Initialize(parent_);
            m_Connector = m_activator.LoadPlugin(ConfigDb.Instance.ReadConnector(ModuleName));
            m_Connector.Initialize(this);
            InitializeTranslator();
        }

        public override void Destroy()
        {
            try
            {
                DestroyTranslator();
                m_Connector?.Destroy();
            }
            finally
            {
                base.Destroy();
            }
        }

        protected virtual void InitializeTranslator() { }
        protected virtual void DestroyTranslator() { }

        #region WriteDataToConnector
        public void WriteDataToConnector(Guid resourceUid_, eAstmControlChar char_)
        {
            WriteDataToConnector(resourceUid_, Guid.Empty, new byte[] { (byte)char_ }, 1, false);
        }

        public void WriteDataToConnector(Guid resourceUid_, PacketBuffer pb_)
        {
            WriteDataToConnector(resourceUid_, Guid.Empty, pb_, null);
        }

        public void WriteDataToConnector(Guid resourceUid_, PacketBuffer pb_, xParamDictionary params_)
        {
            WriteDataToConnector(resourceUid_, Guid.Empty, pb_, params_);
        }

        public void WriteDataToConnector(Guid resourceUid_, Guid packetUid_, PacketBuffer pb_)
        {
            WriteDataToConnector(resourceUid_, packetUid_, pb_, null);
        }

        public void WriteDataToConnector(Guid resourceUid_, Guid packetUid_, PacketBuffer pb_, xParamDictionary params_)
        {
            m_Connector.Post(new xmWriteData(ModuleUid, resourceUid_, packetUid_, pb_.RawUnsafeBuffer, pb_.Length, true, params_));
        }

        public void WriteDataToConnector(Guid resourceUid_, Guid packetUid_, byte[] data_, int length_, bool fCopy_)
        {
            m_Connector.Post(new xmWriteData(ModuleUid, resourceUid_, packetUid_, data_, length_, fCopy_));
        }

        public void WriteDataToConnector(Guid resourceUid_, xWireMessageBase xwm_)
        {
            m_Connector.Post(new xmWriteData(ModuleUid, resourceUid_, xwm_));
        }
        #endregion

        /// <summary>
        /// Reports the status of a message (refUid_) to the data server as an xwmStatusReport.
        /// </summary>
        protected void SendStatusMessage(Guid refUid_, kvStatusCode status_, string message_, kvErrorCode error_ = kvErrorCode.None, xParamDictionary params_ = null)
        {
            var xwm = new xwmStatusReport
            {
                SendingEntityUidType = kvKey.DeviceUID,
                SendingEntityUid = ModuleUid,
                SourceDeviceUid = ModuleUid,
                RefMessageUid = refUid_,
                StatusCode = status_,
                ErrorCode = error_,
                StatusMessage = message_,
            };
            if (params_ != null)
                xwm.Params = params_.Clone();
            PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, xwm));
        }

        protected void HandleMessage(xmPacketSent xm_)
        {
            OnPacketSent?.Invoke(xm_.PacketUid);
        }

        /// <summary>
        /// A connector's report on a message it handles goes to the data server as the message's status.
        /// </summary>
        protected void HandleMessage(xmStatusReport xm_)
        {
            SendStatusMessage(xm_.RefMessageUid, xm_.StatusCode, xm_.StatusMessage, xm_.ErrorCode, xm_.Params);
        }
    }
}
