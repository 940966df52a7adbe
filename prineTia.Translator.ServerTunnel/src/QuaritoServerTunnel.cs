/*
 * Connects this translator to a resource and forwards tunnelled HL7 data to configured routes. On
 * run it asks the connector to open a resource, then records the resource id from open and close
 * notices. Incoming bytes build up in a wire parse state until a header parses; the wire message
 * is then deserialized. Tunnel messages with HL7 blobs are posted to the parent once per
 * destination route. Messages are dispatched by runtime type through dynamic overload resolution.
 */
using System;
using System.Collections.Generic;

using prineTia.Framework;

namespace prineTia.Translator.ServerTunnel
{
    public class QuaritoServerTunnel : xTranslatorBase
    {
        /// <summary>
        /// Loaded in InitializeTranslator; each HL7 tunnel blob is posted once per entry.
        /// </summary>
        private List<xModule> m_Routes;

        private Guid m_ResourceUid = Guid.Empty;

        /// <summary>
        /// Holds partial wire data across xmDataAvailable calls, so a message split over chunks can
        /// be parsed once enough bytes arrive.
        /// </summary>
        private xWireParseState m_ps = new xWireParseState();

        private PacketBuffer Buffer = new PacketBuffer();
        private List<string> lines = new List<string>();

        public QuaritoServerTunnel(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {

        }

        protected override void InitializeTranslator()
        {
            m_Routes = ConfigDb.Instance.GetDestinationRoutesFor(this.ModuleName);
        }

        protected override void DestroyTranslator()
        {

        }

        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The dynamic cast picks the HandleMessage overload that matches the runtime type; a
            // type with no overload fails at run time with a binder exception.
            this.HandleMessage((dynamic)xm_);
        }

        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            var msg = new xmDeviceInfoAvailable(this.ModuleUid);
            msg.DevInfo = new DeviceInfo()
            {
                DeviceUid = this.ModuleUid,
                DeviceType = kvDeviceType.eTranslator,
                DeviceName = this.ModuleName,
                DeviceDesc = m_module.description
            };

            this.PostToParent(msg);
        }


        private void HandleMessage(xmRun xm_)
        {
            m_Connector.Post(new xmOpenResource(this.ModuleUid));

        }

        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Resource open: {0}", xm_.ResourceUid);
            // Kept until xmResourceClosed sets it back to Guid.Empty.
            m_ResourceUid = xm_.ResourceUid;
        }

        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Resource closed: {0}", xm_.ResourceUid);
            m_ResourceUid = Guid.Empty;
        }

        private void HandleMessage(xmDataAvailable xm_)
        {
            m_ps.AppendData(xm_.Data);
            // Header not complete yet: the bytes stay buffered and wait for the next chunk.
            if (!m_ps.TryParseHeader())
            {
                return;
            }
            var msg = xWireMessageBase.Deserialize(m_ps);
            if (msg == null)
            {
                m_log.Warning("Wire message '" + m_ps.MessageType.ToString() + "' is not mapped in xPluginBase::m_msgTypeMap.");
                return;
            }
            this.HandleWireMessage((dynamic)msg);
        }

        private void HandleWireMessage(xwmTunnel xwm_)
        {
            var t = xwm_.BlobType;
            switch (t)
            {
                // Both keys take the same path; other blob types fall through and are dropped.
                case kvKey.Hl7StringStorage:
                case kvKey.HL7:
                    {
                        var tempStr = new HL7StringStorage();
                        var tempBuf = new PacketBuffer(xwm_.BinaryBlob, false);
                        foreach (var dstRoute in m_Routes)
                        {
                            // One buffer instance is shared by the message for every route.
                            PostToParent(new xmRoutedPacketBuffer(this.ModuleUid, dstRoute.module_uid, tempBuf));
                        }
                        break;
                    }

            }
        }

        private void HandleMessage(xmRoutedDataMessage xm_)
        {
        }
    }
}
