/*
 * Bridges the host framework and a device that speaks ASTM over a connector resource. Framework
 * messages enter through ReceiveMessage and are sent by runtime type to the HandleMessage
 * overloads: xmRun opens the resource, xmResourceOpen stores its id and marks the link up, and
 * device bytes go to m_AstmImpl. That engine calls back through IAstm1381Callback to log received
 * messages and to write bytes to the stored resource id. Routed result messages carrying ASTM or
 * HL7 blobs are parsed, with HL7 converted to ASTM, and queued to the device through the engine.
 * Shutdown marks the link Exiting, stops any worker thread, destroys the engine and always ends
 * Disconnected.
 */
using System;
using System.Linq;
using System.IO;
using prineTia.Framework;

namespace prineTia.Translator.GenericASTM
{
    public class QuaritoGenericASTM : xTranslatorBase, IAstm1381Callback
    {
        /// <summary>
        /// ASTM protocol engine; it is given this object as its callback in InitializeTranslator,
        /// so Initialize must run before any device data or queued message reaches it.
        /// </summary>
        private xAstm1381Impl m_AstmImpl = new xAstm1381Impl();

        /// <summary>
        /// Persisted entry queue stored in the configuration database directory as the module name
        /// plus "-queue.db"; it is created in the constructor and loaded in InitializeTranslator.
        /// </summary>
        private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;
        /// <summary>
        /// In-memory queue that InitializeTranslator fills with the order entries taken from the
        /// persisted buffer.
        /// </summary>
        private SyncList<xAstmQueueEntry> m_DeviceMsgQue = new SyncList<xAstmQueueEntry>();
        private VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();
        private ThreadProcImpl m_ThreadToDevice = null;

        /// <summary>
        /// Id of the currently open connector resource; it is set on xmResourceOpen, reset to
        /// Guid.Empty on xmResourceClosed, and used as the target of every write to the device.
        /// </summary>
        private Guid m_ResourceUid = Guid.Empty;

        //===========================================================
        //  IAstm1381Callback Interface
        //===========================================================
        void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
        {
        }
        //-------------------------------------------------------------
        void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
        {
            // Only the failure itself is logged; the storage contents are not inspected or kept.
            m_log.Error("Astm Message Fail");
        }
        //-------------------------------------------------------------
        void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
        {
            // is this a query
            xAstmQuery query = (storage_.Header.Queries.FirstOrDefault());
            // A message counts as a query when its header holds at least one query record; only
            // the first record is looked at.
            if (query != null)
            {
                // The message is serialized only so its full text can be written to the log.
                PacketBuffer pb = new PacketBuffer();
                storage_.Serialize(pb);

                m_log.Info("ASTM Query Received:");
                m_log.Info(pb.GetRangeCopyAsString(0, pb.Length));
            }
            else
            {
                // normal listing
                PacketBuffer pb = new PacketBuffer();
                storage_.Serialize(pb);

                m_log.Info("ASTM Message Received:");
                m_log.Info(pb.GetRangeCopyAsString(0, pb.Length));
            }
        }
        //-------------------------------------------------------------
        ILogger IAstm1381Callback.ProvideLogger()
        {
            return m_log;
        }
        //-------------------------------------------------------------
        string IAstm1381Callback.ProvideModuleName()
        {
            return ModuleName;
        }
        //-------------------------------------------------------------
        void IAstm1381Callback.SendToDevice(eAstmControlChar val_)
        {
            // Control characters and framed data both go to m_ResourceUid, so writes made before
            // the resource opens or after it closes are addressed to Guid.Empty.
            WriteDataToConnector(m_ResourceUid, val_);
        }
        //-------------------------------------------------------------
        void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_)
        {
            WriteDataToConnector(m_ResourceUid, frameUid_, pb_);
        }
        //===========================================================
        public QuaritoGenericASTM(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            :base(module_, params_, activator_)
        {
            // The queue file path is built from ModuleName here, which relies on the base
            // constructor having already set the module name.
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db"));
        }
        //-----------------------------------------------------------
        protected override void InitializeTranslator()
        {
            // The buffer is read before the engine starts so that its entries are available to the
            // filter below.
            m_RoutedMsgBuffer.ReadFromDisk();

            m_AstmImpl.Initialize(this);

            // For any download_type other than exactly "QueryBased", stored entries whose
            // container type equals the assembly-qualified name of xwmOrder are preloaded; in
            // QueryBased mode nothing is preloaded.
            if (m_params["download_type"] != "QueryBased")
            {
                var _items = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName);
                foreach (var itm in _items)
                    m_DeviceMsgQue.Add(itm);
            }


            vmMsg.Value = null;
        }
        //-----------------------------------------------------------
        protected override void DestroyTranslator()
        {
            // The finally block sets Disconnected even if stopping the thread or destroying the
            // engine throws.
            try
            {
                LinkState = eLinkState.Exiting;

                // Stop is followed by WaitForExit so the thread has finished before the engine it
                // may use is destroyed.
                if (m_ThreadToDevice != null)
                {
                    m_ThreadToDevice.Stop();
                    m_ThreadToDevice.WaitForExit();
                }

                m_AstmImpl.Destroy();

            }
            finally
            {
                LinkState = eLinkState.Disconnected;
            }
        }
        //-----------------------------------------------------------
        void ConnectToResource()
        {
            // The link stays Connecting until either xmResourceOpen or a transport error arrives.
            LinkState = eLinkState.Connecting;

            m_Connector.Post(new xmOpenResource(ModuleUid));
        }
        //-----------------------------------------------------------
        void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Connected");
            // The resource id is stored before the link is reported up, so writes started
            // afterwards reach the new resource.
            m_ResourceUid = xm_.ResourceUid;

            // for now presume ASTM LINK is always established
            LinkState = eLinkState.LinkOk;
            // The link is reported established as soon as the resource opens, with no ASTM-level
            // handshake.
            m_AstmImpl.AstmLinkState = eAstmLinkState.LinkEstablished;
        }
        //-----------------------------------------------------------
        void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            m_ResourceUid = Guid.Empty;
            LinkState = eLinkState.Disconnected;
            m_AstmImpl.AstmLinkState = eAstmLinkState.Idle;
        }
        //-----------------------------------------------------------
        void HandleMessage(xmDataAvailable xm_)
        {
            // Raw bytes go to the engine, and complete messages come back through
            // OnAstmMessageReceived.
            m_AstmImpl.HandleNewData(xm_.Data);
        }

        //-----------------------------------------------------------
        void HandleMessage(xmError xm_)
        {
            // Only ConnectionFailed and InvalidResource are handled here, by dropping both link
            // states; all other transport errors and all non-transport errors are forwarded to the
            // parent.
            if (xm_ is xmTransportError)
            {
                var tpe = (xm_ as xmTransportError);
                switch (tpe.TransportError)
                {
                    case eTransportError.ConnectionFailed:
                    case eTransportError.InvalidResource:
                        {
                            LinkState = eLinkState.Disconnected;
                            m_AstmImpl.AstmLinkState = eAstmLinkState.Idle;
                        } break;
                    default:
                        PostToParent(xm_);
                        break;
                }
            }
            else
                PostToParent(xm_);
        }
        //-----------------------------------------------------------
        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The dynamic cast picks the HandleMessage overload by runtime type; a message with no
            // applicable overload throws a RuntimeBinderException.
            HandleMessage((dynamic)xm_);
        }
        //-----------------------------------------------------------
        void HandleMessage(xmRun xm_)
        {
            // Receiving xmRun is what starts the connection to the resource.
            ConnectToResource();
        }
        //-----------------------------------------------------------
        void HandleMessage(xmDeviceInfoReq xm_)
        {
            // Device info is built from the module's own identity, with the device type set to
            // NONE.
            xmDeviceInfoAvailable xmDevInfo = new xmDeviceInfoAvailable(ModuleUid);
            xmDevInfo.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.NONE,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description,
            };
            PostToParent(xmDevInfo);
        }
        //-----------------------------------------------------------
        void HandleMessage(xmRoutedWireMessage xm_)
        {
            // Only xwmResults payloads are processed; any other routed message is ignored without
            // logging.
            if (xm_.xwmMessage is xwmResults)
            {
                var psr = (xm_.xwmMessage as xwmResults);

                PacketBuffer pb = new PacketBuffer();

                switch (psr.BlobType)
                {
                    // An ASTM blob is parsed directly and, if it parses, queued unchanged.
                    case kvKey.ASTM_1381_01:
                        {
                            pb.Write(psr.BinaryBlob);

                            xAstmStorage astm = new xAstmStorage();
                            if (astm.Deserialize(pb, true))
                            {
                                m_AstmImpl.QueMessageToDevice(astm);
                            }
                            else
                                m_log.Error("Unable to Deserialize ASTM message");
                        } break;
                    // An HL7 blob is parsed first and then converted to ASTM using the module
                    // parameters and module.
                    case kvKey.HL7_2511:
                        {
                            pb.Write(psr.BinaryBlob);

                            xHL7Storage hl7 = new xHL7Storage();
                            xAstmStorage astm = null;
                            if (hl7.Deserialize(pb, true))
                            {
                                try
                                {
                                    xHL7Conversions conversions = new xHL7Conversions();
                                    astm = conversions.HL7ToAstm(hl7, m_params, m_module);
                                }
                                catch (Exception x)
                                {
                                    m_log.Error("Unable to Convert HL7 message");
                                    m_log.Error(x.Message);
                                    // On a conversion failure the method returns, so nothing is
                                    // queued and the message is dropped after being logged.
                                    return;
                                }

                                m_AstmImpl.QueMessageToDevice(astm);
                            }
                            else
                                m_log.Error("Unable to Deserialize HL7 message");
                        } break;
                    // Any other blob type is only logged and not queued.
                    default:
                        {
                            // unsupported
                            m_log.Error("Unsupported Blob Type: " + psr.BlobType.ToString());
                        } break;
                }
            }
        }

        //-----------------------------------------------------------
        private void ProcessDeviceQue()
        {
        }
    }
}
