/*
 * Connects to a transport resource when run, feeds incoming bytes to an HL7 parser, and handles
 * parsed ORM and ADT messages: it can reply with an AA acknowledgement, then forwards the
 * serialized message as a routed order to the data server. ReceiveMessage sends each framework
 * message to a HandleMessage overload chosen by its runtime type. Resource open and close messages
 * set and clear m_ResourceUid, which ProvideResourceUid returns. A transport disconnect starts a
 * reconnect, while a refused connection only marks the link disconnected.
 */
namespace prineTia.Translator.AllScriptsOrders
{
    using System;
    using prineTia.Framework;

    public class QuaritoAllScriptsOrders : xTranslatorBase, IHl7CallBack
    {
        private PacketBuffer m_pb = new PacketBuffer();
        /// <summary>
        /// Stays Guid.Empty until xmResourceOpen arrives, and goes back to Guid.Empty on
        /// xmResourceClosed.
        /// </summary>
        private Guid m_ResourceUid = Guid.Empty;
        private xHL7Impl m_xHL7Impl = new xHL7Impl();
        private xHL7Timers m_xHL7Timers = new xHL7Timers();

        public QuaritoAllScriptsOrders(xModule module_, xParamDictionary params_, IPluginActivator activator_) :
            base(module_, params_, activator_)
        {
        }

        public override void Initialize(xIMessageQueHandler parent_)
        {
            base.Initialize(parent_);
            // This object is passed as both arguments, and the format string is a yyyyMMddHHmmss
            // date-time pattern.
            m_xHL7Impl.Initialize(this, this, "yyyyMMddHHmmss");
            // If the ack_timeout parameter is not set, the value "30" is used.
            m_xHL7Timers.Initialize(m_params.ParamInt("ack_timeout", "30"), this);
        }

        public override void Destroy()
        {
            // The finally block destroys the timer, runs base teardown and leaves the state
            // Disconnected even if stopping the timer throws.
            try
            {
                LinkState = eLinkState.Destroying;
                m_xHL7Timers.stopTimer();
            }
            finally
            {
                m_xHL7Timers.distroyTimer();
                base.Destroy();
                LinkState = eLinkState.Disconnected;
            }
        }
        /// <summary>
        /// The open request is answered by a later xmResourceOpen, which sets the link to
        /// Connected.
        /// </summary>
        void ConnectToResource()
        {
            LinkState = eLinkState.Connecting;
            m_Connector.Post(new xmOpenResource(this.ModuleUid));
        }

        private void HandleMessage(xmResourceOpen xm_) //response to rtm open
        {
            m_log.Info("Resource open: {0}", xm_.ResourceUid);
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.Connected;
        }

        private void HandleMessage(xmResourceClosed xm_) //response to rtm closed
        {
            m_log.Info("Resource closed: {0}", xm_.ResourceUid);
            m_ResourceUid = Guid.Empty;
        }

        private void HandleMessage(xmDataAvailable xm_) //response to rtm data available
        {
            m_xHL7Impl.HandelNewData(xm_.Data);
        }
        
        private void HandleMessage(xmError xm_)
        {
            // Transport errors are handled here and other errors go up to the parent. Transport
            // error kinds other than the two listed are ignored.
            if (xm_ is xmTransportError)
            {
                xmTransportError err = xm_ as xmTransportError;
                switch (err.TransportError)
                {
                    case eTransportError.Disconnected:
                        LinkState = eLinkState.Disconnected;
                        // Reconnects straight away, so the state moves from Disconnected to
                        // Connecting.
                        ConnectToResource();
                        break;
                    case eTransportError.ConnectionRefused:
                        LinkState = eLinkState.Disconnected;
                        break;
                }
            }
            else
            {
                PostToParent(xm_);
            }
        }

        public Guid ProvideResourceUid()
        {
            return this.m_ResourceUid;
        }

        public void OnHl7MessageReceived(xHL7Storage Storage)
        {
            // Compares the first three characters of MSH-9 in upper case, so "orm^O01" selects
            // "ORM". A type shorter than three characters makes Substring throw.
            switch (Storage.Header.f09_MessageType.Substring(0, 3).ToUpper())
            {
                case "ORM":
                    // The acknowledgement goes out before the message is forwarded. postMessage
                    // calls xLate again itself.
                    sendAck(Storage);
                    xLate(Storage);
                    postMessage(Storage);
                    break;

                case "ORU":
                    m_log.Info("ORU Message Not Supported");
                    break;

                case "ACK":
                    m_log.Info("ACK Message Not Supported");
                    break;

                case "ADT":
                    sendAck(Storage);
                    xLate(Storage);
                    postMessage(Storage);
                    break;
                default:
                    break;
            }
        }

        public void OnHL7MessageSent(xHL7Storage storage_)
        {
        }

        public void OnHl7MessageFail(xHL7Storage storage_)
        {
        }

        public void OnAckTimeout()
        {
        }

        public void OnMessageComplete(bool pass_, string statusmsg_ = "Successfully sent", bool fClear = true)
        {
        }

        /// <summary>
        /// Serializes the storage into a new buffer and copies all of its bytes into the order
        /// blob. The order goes from this engine to the pharmacy key with an empty recipient uid
        /// and is wrapped for routing to the data server.
        /// </summary>
        private void postMessage(xHL7Storage Storage)
        {
            xLate(Storage);
            PacketBuffer pb = new PacketBuffer();
            Storage.Serialize(pb);
            xwmOrder xwm = new xwmOrder {
                SendingEntityUidType    = kvKey.kvKeyEngineUid,
                SendingEntityUid        = ConfigDb.Instance.EngineUid,
                RecipientEntityUidType  = kvKey.kvKeyPharmacyUid,
                RecipientEntityUid      = Guid.Empty,
                SourceDeviceUid         = ModuleUid,
                BlobType                = kvKey.kvKeyBlobHL7Packet,
                BinaryBlob              = pb.GetRangeCopy(0, pb.Length)
            };

            // send intersystem
            PostToParent(
                new xmRoutedWireMessage
                (
                    this.ModuleUid,
                    ConfigDb.Instance.QuaritoDataServerUid,
                    xwm
                )
            );
        }

        private void sendAck(xHL7Storage Storage)
        {
            // Acknowledgements are on unless send_ack is set false.
            bool ack = m_params.ParamBool("send_ack", "true");
            if (ack)
            {
                // Cloning the storage and the header keeps the original unchanged when the type
                // and MSA segment are rewritten for the reply.
                xHL7Storage storage = Storage.Clone();
                storage.Header = Storage.Header.Clone(storage);

                storage.Header.f09_MessageType = "ACK^";
                // Echoing MSH-10 into MSA-2 lets the sender match the reply, so control id 123
                // gets back AA with 123.
                xHL7MSA msa = new xHL7MSA(storage)
                {
                    f01_AcknowledgementCode = "AA",
                    f02_MessageControlId = Storage.Header.f10_MessageControlId
                };
                storage.Header.MSA_Segment = msa;
                this.m_xHL7Impl.SendMessageToDevice(storage, true);
            }
        }

        void xLate(xHL7Storage storage_)
        {
        }

        void sendRoutedMessage(xmIMessage xwm)
        {
        }

        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The dynamic call binds at runtime to the overload for the concrete type. A message
            // type with no matching overload makes the runtime binder throw.
            dynamic dyn = xm_;
            HandleMessage(dyn);
        }
        
        private void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }

        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            // Reports this module to the parent as a HIS device, using its uid, name and
            // configured description.
            xmDeviceInfoAvailable xm = new xmDeviceInfoAvailable(ModuleUid);
            xm.DevInfo = new DeviceInfo
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.kvDeviceTypeHIS,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };
            PostToParent(xm);
        }

        private void HandleMessage(xmRoutedWireMessage xm_)
        {
        }
    }
}
