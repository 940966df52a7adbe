using System;
using System.Collections.Generic;
using System.Xml;
using prineTia.Framework;
using System.Threading;

namespace prineTia.Translator.PracticeFusionOrders
{
    /// <summary>
    /// 
    /// This class polls the Practice Fusion REST API for any new orders. It then pulls down the HL7 orders, passes them
    /// to the parent and acknowledges each of them back to the REST API.
    /// 
    /// There are two HTTP Resources used by this class.
    /// 
    /// One to poll for orders
    /// One to Acknowledge an order
    /// 
    /// </summary>
    public class QuaritoPracticeFusionOrders : xTranslatorBase
    {

        public QuaritoPracticeFusionOrders(xModule module_, xParamDictionary params_, IPluginActivator activator_) : 
            base(module_, params_, activator_)
        {
            
        }

        private const int mshControlId = 9;
        private const int mshType = 8;
        private const int qrdSampleId = 8;

        public enum eDataState { None, WaitResourceOpen, WaitResultsAck, Complete };




        PacketBuffer m_pb = new PacketBuffer();
        Guid m_ResourceUid = Guid.Empty;
        Timer m_orderpoller = null;

        int m_timeOut = 0;

        eDataState m_DataState = eDataState.None;

        char[] m_Encoding = new char[5];

 #region base overrides...
        protected override void InitializeTranslator()
        {
            m_timeOut = m_params.ParamInt("polling_period", "15") * 1000;
            InitializeTimer(m_timeOut);
        }

        protected override void DestroyTranslator()
        {
            distroyTimer();
        }
        #endregion


        /********************************************************************
         ** Timer Methods
         ********************************************************************/
        #region timerFunctions...
        /// <summary>
        /// setup and start the polling timer
        /// </summary>
        /// <param name="timeout_"></param>
        void InitializeTimer(int timeout_)
        {
            m_timeOut = timeout_;
            createTimer();
            startTimer();
        }

        void createTimer()
        {
            if (m_orderpoller == null)
            {
                m_orderpoller = new Timer(timeoutEvent, null, Timeout.Infinite, Timeout.Infinite);
            }
        }

        void timeoutEvent(Object state)
        {
            checkForOrder();
        }

        /// <summary>
        /// Stop the Timer
        /// </summary>
        void stopTimer()
        {
            if (m_orderpoller != null)
            {
                m_orderpoller.Change(Timeout.Infinite,
                    Timeout.Infinite);
            }
        }

        /// <summary>
        /// Start the timer
        /// </summary>
        void startTimer()
        {
            if (m_orderpoller != null)
            {
                m_orderpoller.Change((int)m_timeOut,
                    Timeout.Infinite);
            }
        }

        /// <summary>
        /// Close the GetOrders Timer
        /// </summary>
        void distroyTimer()
        {
            if (m_orderpoller != null)
            {
                m_orderpoller.Dispose();
                m_orderpoller = null;
            }
        }

        #endregion

        /********************************************************************
         ** Methods that send messages...
         ********************************************************************/
        #region TransportMessages...

        /// <summary>
        /// Establish the Connection and both REST resource identifiers
        /// </summary>
        void ConnectToResource()
        {
            LinkState = eLinkState.LS_CONNECTING;
            m_Connector.Post( new xmOpenResource(ModuleUid)
            {
                Params = new xParamDictionary()
              {
                {"user_agent",m_params.ParamString("user_agent")},
                {"base_url", m_params.ParamString("base_url")},
                {"authentication", m_params.ParamString("authentication")},
                {"auth_username", m_params.ParamString("auth_username")},
                {"auth_password", m_params.ParamString("auth_password")}
              }
            } );
        }

        /// <summary>
        /// Disconenct and release the resource identifier
        /// </summary>
        void DisconnectFromResource()
        {
        }

        /// <summary>
        /// Callback that runs when a packet is sent. In this case we do nothing
        /// </summary>
        /// <param name="packetUid"></param>
        void onPacketSent(Guid packetUid)
        {
        }
        #endregion

        /********************************************************************
         ** Methods Received Via SubModule Connector Queue
         ********************************************************************/
        #region Transport Messages
        /// <summary>
        /// The resource is open, transition to the active state.
        /// </summary>
        /// <param name="xm"></param>
        void HandleMessage(xmResourceOpen xm_)
        {
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.LS_OPEN;
        }

        /// <summary>
        /// The resource has closed. Transition to the inactive state.
        /// </summary>
        /// <param name="xm"></param>
        void HandleMessage(xmResourceClosed xm_)
        {
            LinkState = eLinkState.LS_OFFLINE;
        }

        /// <summary>
        /// Data has been received by the connector. We need to deserialize the message parse and then
        /// send it to the device. This will do both. In the case of a deserialization failure the document
        /// is discarded.
        /// </summary>
        /// <param name="xm"></param>
        void HandleMessage(xmDataAvailable xm_)
        {
            string szResult = xm_.Data.GetRangeCopyAsString(0, xm_.Data.Length);

            if( String.IsNullOrEmpty(szResult)) {
                startTimer();
                return;
            }

            m_log.Debug4("Received from REST:");
            m_log.Debug4(szResult);

            XmlNodeList nodeList = null;
            try
            {
                XmlDocument xml = new XmlDocument();
                xml.XmlResolver = null;
                xml.LoadXml(szResult);
                nodeList = xml.GetElementsByTagName("Hl7Document");
                if (nodeList.Count == 0)
                {
                    startTimer();
                    return;
                }
            } catch (Exception e_)
            {
                m_log.Error("Error Parsing XML: " + e_.Message);
                m_log.Error(e_.StackTrace);
                startTimer();
                return;
            }
            foreach (XmlNode node in nodeList)
            {
                PacketBuffer pb = new PacketBuffer();
                pb.WriteString(node.InnerText);

                xHL7Storage Storage = new xHL7Storage();

                string test = pb.GetRangeCopyAsString(0, pb.Length);
                m_log.Debug4("HL7 Order Received:");
                m_log.Debug4(test);

                if (!Storage.Deserialize(pb,true))
                {
                    m_log.Error("Could Not Deserialize Message");
                    continue;
                }

                try
                {
                switch (Storage.Header.f09_MessageType.Substring(0, 3).ToUpper())
                {
                    case "ORM":
                    case "OML":
                        postMessage(Storage);
                        sendToDevice(createAck(Storage));
                        break;
                    case "ACK":
                        m_log.Info("ACK Message Not Supported");
                        break;
                    case "ADT":
                        postMessage(Storage);
                        sendToDevice(createAck(Storage));
                        break;
                    default:
                        m_log.Info("Unsupported Message Received: " + Storage.Header.f09_MessageType);
                        break;
                }
                } catch (Exception e_)
                {
                    m_log.Error("Error Processing Message: " + e_.Message);
                    m_log.Error(e_.StackTrace);
                }
            }
            startTimer();
        }

        /// <summary>
        /// A transport error has occurred. 
        /// </summary>
        /// <param name="xm"></param>
         void HandleMessage(xmTransportError xm_)
        {
            m_log.Error("Rest Transport Error" + xm_.Message);
            LinkState = eLinkState.LS_BLOCKED;
            if (m_DataState == eDataState.WaitResultsAck)
            {
                m_DataState = eDataState.None;
            }
            // Poll again: a host that is away now may be back by then.
            startTimer();
        }
        #endregion

        /********************************************************************
         ** Error Messages Received Externally From Transport
         ********************************************************************/
        #region External Error Messages
        /// <summary>
        /// Pass the error up to the parent.
        /// </summary>
        /// <param name="xm"></param>
        void HandleMessage(xmError xm_)
        {
            PostToParent(xm_);
        }
        #endregion

        /********************************************************************
         ** The Main Import/HL7 Translation Methods
         ********************************************************************/

        #region Import Methods...

        /// <summary>
        /// The orders are sent from the PM with some missing information. 
        /// We need to modify the messages to support the correct format
        /// for the chosen EHR.
        /// 
        /// This function makes replaces:
        /// pid.pid2 with pid.pid3
        /// obr.obr16 with orc.orc12 (ordering provider)
        /// 
        /// </summary>
        /// <param name="storage_"></param>
        void xLate(xHL7Storage storage_)
        {
            storage_.Header.Patients[0].f02_PatientIdExternal = storage_.Header.Patients[0].f03_PatientIdInternal;
            foreach( xHL7CommonOrderSegment orc in storage_.Header.Patients[0].ORC)
            {
                foreach( xHL7ObservationRequest obr in orc.OBR)
                {
                    obr.f16_OrderingProvider = new xHL7PhysicianInfo(storage_)
                    {
                        c01_ID = orc.f12_OrderingProvider.c01_ID,
                        c02_LastName = orc.f12_OrderingProvider.c02_LastName,
                        c03_FirstName = orc.f12_OrderingProvider.c03_FirstName,
                        c04_Initial = orc.f12_OrderingProvider.c04_Initial,
                        c05_Suffix = orc.f12_OrderingProvider.c05_Suffix,
                        c06_prefix = orc.f12_OrderingProvider.c06_prefix
                    };
                }
            }
        }

        /// <summary>
        /// Standard ack create. We need to change the source and destination in the MSH segment. The rest of
        /// it copied from the order. 
        /// </summary>
        /// <param name="storage_"></param>
        /// <returns></returns>
        xHL7Storage createAck(xHL7Storage storage_)
        {
            xHL7Storage storage = new xHL7Storage();
            xHL7Header header = storage_.Header.Clone(storage);
            storage.Header = header;

            var msa = new xHL7MSA(storage)
            {
                f01_AcknowledgementCode = "CA",
                f02_MessageControlId = storage.Header.f10_MessageControlId
            
            };
            storage.Header.MSA_Segment = msa;

            storage.Header.f03_SendingApplication = new xHL7DH(storage_) { NameSpaceID = "exampleclinic" } ;
            storage.Header.f04_SendingFacility = new xHL7DH(storage_) { NameSpaceID = "EXC003" };
            storage.Header.f05_ReceivingApplication = new xHL7DH(storage_) { NameSpaceID = "Practice Fusion" };
            storage.Header.f06_ReceivingFacility = new xHL7DH(storage_) { NameSpaceID = "exampleclinic" };
            storage.Header.f07_Timestamp = DateTimeOffset.Now;
            storage.Header.f09_MessageType = "ACK^ELINCS^ACK_ELINCS";
            storage.Header.f12_VersionId = "2.5.1";
            storage.Header.f15_AcceptAckType = String.Empty;
            storage.Header.f16_ApplicationAckType = String.Empty;
            storage.Header.f21_MessageProfileIdentifier = "ACK^ELINCS^ACK_ELINCS";


            PacketBuffer pb = new PacketBuffer();
            storage.Serialize(pb);
            string test = pb.GetRangeCopyAsString(0, pb.Length);
            return storage;
        }

        /// <summary>
        /// posts the Messages to the database
        /// </summary>
        /// <param name="Storage"></param>
        void postMessage(xHL7Storage Storage)
        {
            xLate(Storage);

            PacketBuffer pb = new PacketBuffer();
            Storage.Serialize(pb);
            xwmOrder wireMessage = new xwmOrder()
            {
                SendingEntityUidType = kvKey.SEND_TO_MODULE_UID,
                SendingEntityUid = ConfigDb.Instance.EngineUid,
                RecipientEntityUidType = kvKey.SEND_TO_ALL_PARENTS,
                RecipientEntityUid = Guid.Empty,
                SourceDeviceUid = ModuleUid,
                BlobType = kvKey.BLOB_HL7,
                BinaryBlob = pb.GetRangeCopy(0, pb.Length)
            };
            PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, wireMessage));

        }

        /// <summary>
        /// Sends the ack packet back to the EHR
        /// </summary>
        /// <param name="storage_"></param>
        void sendToDevice(xHL7Storage storage_)
        {
            PacketBuffer pb = new PacketBuffer();
            storage_.Serialize(pb);

            try
            {
                xParamDictionary headerData = new xParamDictionary()
                        {
                            { "endpoint", m_params.ParamString("res2_endpoint")},
                            {"method", m_params.ParamString("res2_method")},
                            { "content_type", m_params.ParamString("res2_content_type")},
                            {"accept", m_params.ParamString("res2_accept") }

                        };
                WriteDataToConnector(m_ResourceUid, pb, headerData);
            } catch (Exception e_)
            {
                m_log.Error("Rest Error: " + e_.Message);
            }

        }
        
        /// <summary>
        /// Send a get message
        /// </summary>
        void checkForOrder()
        {
            try
            {
                xParamDictionary headerData = new xParamDictionary()
                        {
                            {"endpoint", m_params.ParamString("res1_endpoint")},
                            {"method", m_params.ParamString("res1_method") },
                            {"content_type", m_params.ParamString("res1_content_type")},
                            {"accept", m_params.ParamString("res1_accept") }

                        };

                WriteDataToConnector(m_ResourceUid, new PacketBuffer(), headerData);
            } catch (Exception e_)
            {
                m_log.Error("Rest Error: " + e_.Message);
                startTimer();
            }
        }


        #endregion

        #region Boilerplate...
        public override void ReceiveMessage(xmIMessage xm_)
        {
            HandleMessage((dynamic)xm_);
        }

        /// <summary>
        /// Start by connecting to the REST resource.
        /// </summary>
        /// <param name="xm_"></param>
        void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }

        #region Device Info Messages...
        /// <summary>
        /// Handle Device Info Req, send a response to the parent...
        /// </summary>
        void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable xm = new xmDeviceInfoAvailable(ModuleUid);
            xm.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.DEVICE_UI,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };
            PostToParent(xm);
        }
        #endregion

        #region Routed Wire MEssages
        void HandleMessage(xmRoutedWireMessage xm_)
        {

        }
        #endregion
        #endregion
    }

    #region Results classes
    public class oHL7Results
    {
        public bool ack = false;
        public string controlID = null;
        public string data = null; 
    }
    #endregion

}
