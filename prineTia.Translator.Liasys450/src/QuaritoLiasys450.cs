using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.ComponentModel.Design;

using prineTia;
using prineTia.Framework;

namespace prineTia.Translator.Liasys450
{
    public class QuaritoLiasys450 : xTranslatorBase, IAstm1381Callback
    {
        // private data
        private xAstm1381Impl                       m_AstmImpl = new xAstm1381Impl();                // ASTM 1381 state machine / message processing impl
        private ThreadProcImpl                      m_ThreadToDevice;                               // thread that sends Queued messages to Device
        private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;                              // List of AccessMessages
        private SyncList<xAstmQueueEntry>           m_DeviceMsgQue = new SyncList<xAstmQueueEntry>();   // Queue for Access messages that are bound for Device
        private SyncList<xAstmQueueEntry>           m_AllMsgQue = new SyncList<xAstmQueueEntry>();      // List of AccessMessages
        private Guid                                m_ResourceUid = Guid.Empty;                     // current resource in use
        private VarMutex<xAstmQueueEntry>           vmMsg = new VarMutex<xAstmQueueEntry>();         // Mutex var for sending of Astm Record Data
        // public / initialization

        public QuaritoLiasys450(
            xModule module_,
            xParamDictionary params_,
            IPluginActivator activator_
        ) : base(module_, params_, activator_)
        {
            // setup and create buffer for Enqueued messages to be sent to device
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(
                m_log,
                Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db")
                );

        }

        protected override void InitializeTranslator()
        {
            // load any persisted messages from queue
            m_RoutedMsgBuffer.ReadFromDisk();

            // create our Astm1381Impl and give it a reference to us.
            m_AstmImpl.Initialize(this);

            // if download type is not QueryBased, preload all orders
            if (m_params["download_type"] != "QueryBased")
            {
                // look for any queued Xwm Order messages 
                var vmOrderList = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName);
                foreach (var msg in vmOrderList)
                {
                    m_DeviceMsgQue.Add(msg);
                }
            }

            // initialize vmMsg
            vmMsg.Value = null;

            // create worker thread for sending Msgs to Device.
            m_ThreadToDevice = ThreadProcImpl.CreateThread("AccessOut-" + ModuleName, ToDeviceQueProc);

        }

        protected override void DestroyTranslator()
        {
            try
            {
                LinkState = eLinkState.Destroying;
                // destroy thread to device if exists
                if (m_ThreadToDevice != null)
                {
                    m_ThreadToDevice.Stop();
                    m_ThreadToDevice.WaitForExit(-1);
                }
                m_AstmImpl.Destroy();
            }
            finally
            {
                LinkState = eLinkState.Closed;
            }
        }
        #region Astm1381Impl implementation processing handlers
        /// <summary>
        /// Called when device confirms sent ASTM message 
        /// </summary>
        /// <param name="storage_"></param>
        void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
        {

            if (vmMsg.Value != null)
            {
                if (m_AllMsgQue.Count != 0)
                {
                    while (m_AllMsgQue.Count > 0)
                    {
                        SendStatusMessage(m_AllMsgQue[0].MessageUid, kvStatusCode.SUCCESS, "Batch Download Successful");
                        m_RoutedMsgBuffer.Remove(m_AllMsgQue[0]);
                        m_AllMsgQue.Remove(m_AllMsgQue[0]);
                    }
                    m_DeviceMsgQue.Remove(vmMsg.Value);
                    vmMsg.Value = null;
                }
                else
                {
                    SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.SUCCESS, "Download Successful");
                    m_RoutedMsgBuffer.Remove(vmMsg.Value);
                    m_DeviceMsgQue.Remove(vmMsg.Value);
                    vmMsg.Value = null;
                }
            }
        }

        /// <summary>
        /// Called when device Nacks ASTM Message from app
        /// </summary>
        /// <param name="storage_"></param>
        void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
        {
            if (vmMsg.Value != null)
            {
                if (m_AllMsgQue.Count != 0)
                {
                    while (m_AllMsgQue.Count > 0)
                    {
                        SendStatusMessage(m_AllMsgQue[0].MessageUid, kvStatusCode.FAILED, "Instrument Nak'ed Batch message");
                        m_AllMsgQue.Remove(m_AllMsgQue[0]);
                    }
                    m_DeviceMsgQue.Remove(vmMsg.Value);
                    vmMsg.Value = null;
                }
                else
                {
                    SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.FAILED, "Instrument Nack'ed message");
                    m_DeviceMsgQue.Remove(vmMsg.Value);
                    vmMsg.Value = null;
                }
            }
        }
        #endregion
        #region Astm1381Impl Framework delegated handlers
        /// <summary>
        /// Called when ASTM RecordFrame has been universaly accepted.
        /// </summary>
        /// <param name="storage_"></param>
        void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
        {
            // this will either be a Results Response or an Order Request

            // we need to determine if this is an Order Request
            var vmQuery = storage_.Header.Queries.FirstOrDefault();
            if (vmQuery != null)
            {
                // handle query. Firstly, test whether send all
                var vmResQuList = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName);
                if (vmQuery.f03_StartingRangeId.fAll && vmResQuList.Count != 0)
                {
                    // construct new storage with all downloaded messages
                    var vmResAllStg = new xAstmStorage();
                    var vmResAllQu = vmResQuList[0];
                    
                    // copy pertinent header metadata over
                    var vmResAllQuHeader = new xAstmHeader(vmResAllStg);
                    vmResAllQuHeader.f05_SenderId = vmResAllQu.Storage.Header.f05_SenderId;
                    vmResAllQuHeader.f12_ProcessingID = vmResAllQu.Storage.Header.f12_ProcessingID;
                    vmResAllQuHeader.f13_Version = vmResAllQu.Storage.Header.f13_Version;
                    vmResAllQuHeader.f14_Timestamp = vmResAllQu.Storage.Header.f14_Timestamp;
                    vmResAllStg.Header = vmResAllQuHeader;

                    // copy terminator record over
                    var vmResAllTerminator = new xAstmTerminator(vmResAllStg);
                    vmResAllTerminator = vmResAllQu.Storage.Terminator.Clone(vmResAllQu.Storage);
                    vmResAllStg.Terminator = vmResAllTerminator;

                    // copy the patients of every queued order
                    for (int i = 0; i < vmResQuList.Count; i++)
                    {

                        // loop through all
                        foreach (xAstmPatient patientRcd in vmResQuList[i].Storage.Header.Patients)
                        {
                            // loop through all orders
                            foreach (xAstmOrder orderRcd in patientRcd.Orders)
                            {
                                // make a new entry since we don't want to modify the shared message in memory
                                var vmEntry = xAstmUtil.makeQueue(orderRcd.f03_SpecimenIds[0],m_RoutedMsgBuffer);

                                if(vmEntry != null)
                                {
                                    m_AllMsgQue.Add(vmEntry);
                                    var newPatientRcd = patientRcd.Clone(vmEntry.Storage, true);

                                    vmResAllQuHeader.Patients.Add(newPatientRcd);
                                    break;  // the clone carries all of the patient's orders
                                }
                                
                            }
                        }
                    }

                    // construct the return message
                    var vmXwmQuResult = new xwmOrder();
                    var vmQuResultEntry = new xAstmQueueEntry()
                    {
                        ContainerXwmType = vmXwmQuResult.GetType().AssemblyQualifiedName,
                        MessageUid = Guid.NewGuid(),
                        Storage = vmResAllStg
                    };

                    // queue this message for the device
                    m_DeviceMsgQue.Add(vmQuResultEntry);
                    return;
                }

                // look
                var vmResQu = xAstmUtil.makeQueue(vmQuery.f03_StartingRangeId.c02_SpecimenId, m_RoutedMsgBuffer);
                if (vmResQu != null)
                {
                    m_DeviceMsgQue.Add(vmResQu);
                }
                return;
            }

            // okay, must be some results.
            // first, let's update the ActionCode of each header / patient / order

            // clean some of the fields that are being wrongly sent to the device.
            foreach (var ptRcd in storage_.Header.Patients)
            {
                foreach (var orderRcd in ptRcd.Orders)
                {
                    orderRcd.f12_ActionCode = "N";
                    foreach (var resultRcd in orderRcd.Results)
                    {
                        // blank out result abnormal code of E for high sited dilutions
                        if (resultRcd.f07_ResultAbnormal[0] == "E") {
                            resultRcd.f07_ResultAbnormal[0] = "";
                        }
                        // change result status 'V' to 'F'
                        if(resultRcd.f09_ResultStatus == "V")
                        {
                            resultRcd.f09_ResultStatus = "F";

                        }
                    }
                }
            }


            // serialize storage
            var vmBuff = new PacketBuffer();
            var vmXwm = new xwmResults();
            vmXwm.MessageUid = Guid.NewGuid();
            vmXwm.SendingEntityUidType = kvKey.Module;
            vmXwm.SendingEntityUid = ConfigDb.Instance.EngineUid;
            vmXwm.RecipientEntityUidType = kvKey.WireMessage;
            vmXwm.RecipientEntityUid = Guid.Empty;  // final destination unknown, will be determined by routing logic elements in the engine
            vmXwm.SourceDeviceUid = ModuleUid;
            vmXwm.BlobType = kvKey.AstmDataServerBlob;
            vmXwm.BinaryBlob = storage_.Serialize(vmBuff).GetRangeCopy(0, vmBuff.Length);
            var vmXwmResults = vmXwm as xwmResults;

            PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, vmXwmResults));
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
            // delegate to base implementation
            WriteDataToConnector(m_ResourceUid, val_);
        }

        void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_)
        {
            // delegate to base implementation
            WriteDataToConnector(m_ResourceUid, frameUid_, pb_);
        }
        #endregion
        #region Connection/Data flow methods
        // Establish upstream connection
        private void ConnectToResource()
        {
            LinkState = eLinkState.Opening;
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        // handle open ack message
        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Connected");
            // store result in our resource uid var
            m_ResourceUid = xm_.ResourceUid;
            // update link state
            LinkState = eLinkState.Connected;

            m_AstmImpl.AstmLinkState = eAstmLinkState.Receiving;
        }

        // Handle resource closed...
        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            m_ResourceUid = Guid.Empty;
        }

        // Handle xmDataAvailable
        private void HandleMessage(xmDataAvailable xm_)
        {
            // send to implementation
            m_AstmImpl.HandleNewData(xm_.Data);
        }
        private void HandleMessage(xmError xm_)
        {
            if (xm_ is xmTransportError)
            {
                var vmErrMsg = xm_ as xmTransportError;

                switch (vmErrMsg.TransportError)
                {

                    case eTransportError.FAILURE:
                        {
                            LinkState = eLinkState.Closed;
                            
                            m_AstmImpl.AstmLinkState = eAstmLinkState.Idle;

                            
                        }
                        break;

                    case eTransportError.INSTRUMENT:
                        {
                            LinkState = eLinkState.Closed;
                            
                            m_AstmImpl.AstmLinkState = eAstmLinkState.Idle;
                            

                            if (vmMsg.Value != null)
                            {
                                SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.FAILED, "Instrument Disconnected");
                                vmMsg.Value = null;
                            }
                            break;
                        }
                }
            }
            else
            {
                // Bubble Manager for traditional error handling
                PostToParent(xm_);    
            }
        }

        public override void ReceiveMessage(xmIMessage xm_)
        {
            HandleMessage((dynamic)xm_);
        }

        #endregion

        #region IMessageQueHandler overrides

        // we need to open our connection
        // when we receive a xmRun message
        private void HandleMessage(xmRun xm_)
        {
            // connect to resource
            ConnectToResource();
        }

        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            // construct info packet
            var xmInfo = new xmDeviceInfoAvailable(ModuleUid);

            xmInfo.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Translator,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };
            // post message to parent
            PostToParent(xmInfo);
        }

        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            // if XwmOrder message
            if (xm_.xwmMessage is xwmOrder)
            {
                var vmOrder = xm_.xwmMessage as xwmOrder;
                // get buffer
                var vmPb = new PacketBuffer(vmOrder.BinaryBlob, false);

                // create our ASTM storage object
                var vmOut = new xAstmStorage();

                // try to deserialize binary blob
                if (!vmOut.Deserialize(vmPb,true))
                {
                    m_log.Error($"Unable to deserilize ASTM from {vmOrder.GetType()}, {vmOrder.MessageUid}");
                    return;
                }

                // construct xAstmQueueEntry for transit
                var vmWm = new xAstmQueueEntry()
                {
                    ContainerXwmType = vmOrder.GetType().AssemblyQualifiedName,
                    MessageUid = vmOrder.MessageUid,
                    Storage = vmOut
                };

                // add to queue
                switch ((string)m_params["download_type"])
                {
                    case "QueryBased":
                        {
                            m_RoutedMsgBuffer.Add(vmWm);
                            break;
                        }
                    case "Auto":
                        {
                            m_RoutedMsgBuffer.Add(vmWm);
                            m_DeviceMsgQue.Add(vmWm);

                            break;
                        }
                    case "Manual":
                        {
                            m_RoutedMsgBuffer.Add(vmWm);
                            m_DeviceMsgQue.Add(vmWm);
                            break;
                        }
                    case "UploadOnly":
                        {
                            // immediatly fail the message
                            SendStatusMessage(vmOrder.MessageUid, kvStatusCode.FAILED, "Instrument set to Upload Only");
                            break;
                        }
                    default:
                        break;
                }
            }
        }

        private void ProcessDeviceQue()
        {
            // peek for a new message
            var vmMessage = m_DeviceMsgQue.Peek();
            if (vmMessage == null)
            {
                return;
            }

            // save off message we are about to queue for later use
            vmMsg.Value = vmMessage;

            // clone storage to start new
            var vmOut = vmMessage.Storage.Clone();
            
            // clear out any of the patients that are in the storage message
            vmOut.Header.Patients.Clear();

            int ptSequence = 1;
            int orderSequence = 1;
            foreach(var ptRcd in vmMessage.Storage.Header.Patients)
            {
                var newPatient = new xAstmPatient(vmOut);
                newPatient.FormatDateTime_f08 = "yyyyMMdd";
                newPatient.f02_SequenceNr = ptSequence++;
                newPatient.f03_PracticeId = ptRcd.f03_PracticeId;
                newPatient.f04_LabId = ptRcd.f04_LabId;
                newPatient.f06_Patient = ptRcd.f06_Patient.Clone(vmMessage.Storage);
                newPatient.f06_Patient.c03_Initial = "";
                newPatient.f06_Patient.c04_Suffix = "";
                
                newPatient.f08_DOB = ptRcd.f08_DOB;
                newPatient.f09_Sex = ptRcd.f09_Sex;
                newPatient.f35_DoseCat = " ";
                vmOut.Header.Patients.Add(newPatient);
                vmOut.Header.f12_ProcessingID = "";
                orderSequence = 1;
                foreach(var orderRcd in ptRcd.Orders)
                {
                    foreach(var testInfo in orderRcd.f05_TestIds)
                    {
                        var newOrder = new xAstmOrder(vmOut);
                        newOrder.f02_SequenceNr = orderSequence++;
                        newOrder.f03_SpecimenIds.Add(orderRcd.f03_SpecimenIds[0]);
                        newOrder.f05_TestIds.Add(testInfo);

                        String recordType = "";

                        switch(orderRcd.f16_SpecimenDescriptor.c01_SpecimenType)
                        {
                            case "SRM":
                                recordType = "0";
                                break;
                            case "URN":
                                recordType = "1";
                                break;
                            default:
                                recordType = "0";
                                break;
                        }

                        newOrder.f26_RecordType = "F";
                        newOrder.f16_SpecimenDescriptor.c01_SpecimenType = recordType;
                        newOrder.f16_SpecimenDescriptor.c02_SpecimenSource = " ";
                        newOrder.f31_SpecimenInstitution = " ";
                        
                        newPatient.Orders.Add(newOrder);
                    }
                }
            }
            vmOut.Terminator.f03_TerminationCode = "N";
            m_AstmImpl.QueMessageToDevice(vmOut);

        }

        #region Thread procs
        private void ToDeviceQueProc(ManualResetEvent exitEvent_)
        {
            bool fRun = true;
            while (fRun)
            {
                if (exitEvent_.WaitOne(100))
                    break;
                // if link is connected to a resource
                if (LinkState == eLinkState.Connected)
                { 
                    // if there is something in the queue
                    if (!m_DeviceMsgQue.isEmpty)
                    { 
                        // peek for a new message
                        if (vmMsg.Value == null)
                        {
                            ProcessDeviceQue();
                        }
                    }
                }
            }
        }

        #endregion
        #endregion
    }
}
