using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using prineTia.Framework;

namespace prineTia.Translator.Obvelio
{
  // -----------------------------------------------------------------------
  /// <summary>
  /// ASTM 1381 translator implementation for the Obvelio instrument
  /// </summary>
  public class QuaritoObvelio : xTranslatorBase, IAstm1381Callback
  {
    #region xAstm1381Calback members
    void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
    {
      if(vmMsg.Value != null)
      {
        m_DeviceMsgQue.Remove(vmMsg.Value);
        if(vmMsg.Value.MessageUid != Guid.Empty)
        {
          base.SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.DOWNLOAD_SUCCESS, "Download Successful");
          m_RoutedMsgBuffer.Remove(vmMsg.Value);
        }
        vmMsg.Value = null;
      }
    }

    void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
    {
      if(vmMsg.Value != null)
      {
        if(vmMsg.Value.MessageUid != Guid.Empty)
          base.SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.NEGATIVE_ACK, "Instrument Nak'ed message");

        m_DeviceMsgQue.Remove(vmMsg.Value);
        vmMsg.Value = null;
      }
    }

    void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
    {
      xAstmQuery query = storage_.Header.Queries.FirstOrDefault();
      bool msgFound = false;
      if(query != null)
      {
        if(query.f03_StartingRangeId.c02_SpecimenId.ToUpper() == "ALL")
        {
          List<xAstmQueueEntry> msgs = xAstmUtil.makeQueueList(m_RoutedMsgBuffer);
          foreach(xAstmQueueEntry msg in msgs)
          {
            m_DeviceMsgQue.Add(msg);
            msgFound = true;
          }
        }
        else
        {
          xAstmQueueEntry msg = xAstmUtil.makeQueue(query.f03_StartingRangeId.c02_SpecimenId, m_RoutedMsgBuffer);
          if(msg != null)
          {
            m_DeviceMsgQue.Add(msg);
            msgFound = true;
          }
        }

        if(!msgFound) // Post a dummy message to the downstream to indicate "No Orders"
        {
          xAstmStorage astm = new xAstmStorage();
          xAstmPatient patient = new xAstmPatient(astm);
          astm.Header.Patients.Add(patient);
          xAstmOrder order = new xAstmOrder(astm);
          order.f03_SpecimenIds.Add(query.f03_StartingRangeId.c02_SpecimenId);
          patient.Orders.Add(order);
          astm.Terminator.f03_TerminationCode = "F"; // No orders or results

          xAstmQueueEntry entry = new xAstmQueueEntry();
          entry.MessageUid = Guid.Empty;
          entry.ContainerXwmType = typeof(xwmOrder).AssemblyQualifiedName;
          entry.Storage = astm;
          m_DeviceMsgQue.Add(entry);
        }
      }
      else
      {
        foreach(xAstmPatient patient in storage_.Header.Patients)
        {
          foreach(xAstmOrder order in patient.Orders.ToList())
          {
            // Only "A" , "C" and "N" action codes expected
            switch(order.f12_ActionCode)
            { 
              case "A":
              case "C":
              case "N":
                break;
              default:
                order.f12_ActionCode = "N";
                break;
            }

            // Determine whether we're dealing with a Sample or a Control
            // Samples have specimen type of Sp.1 or Sp.2
            // QControls have specimen type of 'Control'; their specimen ID is mapped to the patient lab_id
            switch(order.f16_SpecimenDescriptor.c01_SpecimenType)
            {
              case "Sp.1":
              case "Sp.2":
                break;
              case "Control":
              {
                patient.f04_LabId = order.f03_SpecimenIds[0];
                patient.f36x_PatientType = "11";
                break;
              }
            }
            order.f16_SpecimenDescriptor.c01_SpecimenType = string.Empty; //empty for both sample and controls.

            if( order.Results.Count == 0) // reject empty results
            {
              m_log.Error("Sample received with no results: " + order.f03_SpecimenIds[0]);
              patient.Orders.Remove(order);
              continue;
            }

            // all controls must have unique sample ID
            if(patient.f36x_PatientType == "11")
            {
              //use result timestamp as a temporary sample ID for controls
              order.f03_SpecimenIds[0] = order.Results[0].f13_CompletedTimestamp.ToString("ddMMHHmmss") + patient.f04_LabId;
            }
          }
        }

        // Upload what we just received to data server with a routed message for a final decision
        PacketBuffer buf = new PacketBuffer();
        xwmResults m = new xwmResults()
        {
          MessageUid = Guid.NewGuid(),
          SendingEntityUidType = kvKey.MESSAGE_PROCESSOR,
          SendingEntityUid = ConfigDb.Instance.EngineUid,
          RecipientEntityUidType = kvKey.MESSAGE_ROUTER,
          RecipientEntityUid = Guid.Empty,
          SourceDeviceUid = this.ModuleUid,
          BlobType = kvKey.MESSAGE_TYPE_ASTM,
          BinaryBlob = storage_.Serialize(buf).GetRangeCopy(0, buf.Length) // Make sure we serialize a copy
        };

        // Create a routed wire message and send it to the next part of the pipeline
        PostToParent(new xmRoutedWireMessage(this.ModuleUid, ConfigDb.Instance.QuaritoDataServerUid,m));
      }
    }

    ILogger IAstm1381Callback.ProvideLogger()
    {
      return m_log;
    }

    string IAstm1381Callback.ProvideModuleName()
    {
      return this.ModuleName;
    }

    void IAstm1381Callback.SendToDevice(eAstmControlChar val_)
    {
      this.WriteDataToConnector(m_ResourceUid, val_);
    }

    void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_)
    {
      this.WriteDataToConnector(m_ResourceUid, frameUid_, pb_);
    }
    #endregion

    #region handlers
    void ConnectToResource()
    {
      this.LinkState = eLinkState.INITIALIZING;

      // Send to resource manager
      m_Connector.Post(new xmOpenResource(this.ModuleUid));
    }

    void HandleMessage(xmResourceOpen xm_)
    {
      this.m_log.Debug4("Connected");
      m_ResourceUid = ((xResourceContextBase)xm_).ResourceUid;
      base.LinkState = eLinkState.AVAILABLE;
      m_AstmImpl.AstmLinkState = eAstmLinkState.ASTM_LINK_CONNECTED;
    }

    void HandleMessage(xmResourceClosed xm_)
    {
      this.m_log.Debug4("Disconnected");
      m_ResourceUid = Guid.Empty;
    }

    void HandleMessage(xmDataAvailable xm_)
    {
      m_AstmImpl.HandleNewData(xm_.Data);
    }

    void HandleMessage(xmError xm_)
    {
      switch(xm_)
      {
        case xmTransportError terr when (terr.TransportError == eTransportError.CONNECT_FAIL):
          {
            base.LinkState = eLinkState.DISCONNECTED;
            m_AstmImpl.AstmLinkState = eAstmLinkState.ASTM_LINK_IDLE;

            // Stay connected
            ConnectToResource();
            break;
          }

        case xmTransportError terr when(terr.TransportError == eTransportError.WRITE_FAIL):

          base.LinkState = eLinkState.DISCONNECTED;
          m_AstmImpl.AstmLinkState = eAstmLinkState.ASTM_LINK_IDLE;

          break;

        case xmTransportError _:
          break;

        default:
          PostToParent(xm_);
          break;
      }
    }

    public override void ReceiveMessage(xmIMessage xm_)
    {
      this.HandleMessage((dynamic)xm_);
    }

    void HandleMessage(xmRun xm_)
    {
      ConnectToResource();
    }

    void HandleMessage(xmDeviceInfoReq xm_)
    {
      xmDeviceInfoAvailable xma = new xmDeviceInfoAvailable(this.ModuleUid);

      xma.DevInfo = new DeviceInfo
      {
        DeviceUid = this.ModuleUid,
        DeviceType = kvDeviceType.RESULTS,
        DeviceName = this.ModuleName,
        DeviceDesc = m_module.description
      };

      PostToParent(xma);
    }

    /// <summary>
    /// This handler when the engine pipeline needs to send to the device
    /// </summary>
    /// <param name="xm_"></param>
    void HandleMessage(xmRoutedWireMessage xm_)
    {
      if(xm_.xwmMessage is xwmOrder)
      {
        xwmOrder om = xm_.xwmMessage as xwmOrder;
        PacketBuffer pb = new PacketBuffer(om.BinaryBlob, false);
        xAstmStorage astm = new xAstmStorage();
        if(!astm.Deserialize(pb, true))
        {
          m_log.Error("Unable to deserilize ASTM from " + om.GetType() + ", " + om.MessageUid.ToString());
          return;
        }

        xAstmQueueEntry entry = new xAstmQueueEntry()
        {
          ContainerXwmType = om.GetType().AssemblyQualifiedName,
          MessageUid = om.MessageUid,
          Storage = astm
        };

        switch(m_params["download_type"])
        {
          case "QueryBased":// Wait for host to request or All 
            m_RoutedMsgBuffer.Add(entry);
            break;
          case "Auto":// Dowload inmediately, no wait, but store the queries as a record
            m_RoutedMsgBuffer.Add(entry);
            m_DeviceMsgQue.Add(entry);
            break;
          case "Manual":
            m_RoutedMsgBuffer.Add(entry);
            m_DeviceMsgQue.Add(entry);
            break;
          case "UploadOnly":
            base.SendStatusMessage(entry.MessageUid, kvStatusCode.NEGATIVE_ACK, "Instrument set for No Download");
            break;
        }
      }
    }
    #endregion

    #region Internals

    void ProcessDeviceQue()
    {
      xAstmQueueEntry nextMsgToDevice = m_DeviceMsgQue.Peek();
      if(nextMsgToDevice == null)
        return;

      vmMsg.Value = nextMsgToDevice;

      if(nextMsgToDevice.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName)
      {
        foreach(var patient in nextMsgToDevice.Storage.Header.Patients)
        {
          foreach(var doc in patient.f14_Physicians)
          {
            doc.c01_ID = string.Empty; // This field is not supported by the obvelio. Send empty
          }

          foreach(var order in patient.Orders)
          {
            string specimenType = "Sp.1";

            order.f16_SpecimenDescriptor.c01_SpecimenType = specimenType;
          }
        }
      }

      m_AstmImpl.QueMessageToDevice(nextMsgToDevice.Storage);
    }

    /// <summary>
    /// This thread checks for messages in the device queue and writes it to the device
    /// </summary>
    /// <param name="exitEvent_"></param>
    void ToDeviceQueProc(ManualResetEvent exitEvent_)
    {
      while(true)
      {
        if(exitEvent_.WaitOne(100))
          break;

        if(this.LinkState == eLinkState.AVAILABLE)
        {
          if(!m_DeviceMsgQue.isEmpty)
          {
            if(vmMsg.Value == null)
              ProcessDeviceQue();
          }
        }
      }
    }
    #endregion

    #region members

    // Class to abstract ASTM message parsing for the device
    xAstm1381Impl m_AstmImpl = new xAstm1381Impl();

    // Store routed messages until QueryRequest arrives
    DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer = null;

    // Local queue of messages waiting to be sent to the device
    SyncList<xAstmQueueEntry> m_DeviceMsgQue = new SyncList<xAstmQueueEntry>();

    VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();
    ThreadProcImpl m_ThreadToDevice = null;
    Guid m_ResourceUid = Guid.Empty;
    #endregion
    public QuaritoObvelio(xModule module_, xParamDictionary params_, IPluginActivator activator_)
      : base(module_, params_, activator_)
    {
      // Setup a disk backed queue in the database folder, named after the module
      // This uses a disk based list to avoid losing messages due app crashes
      m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, this.ModuleName + "-queue.db"));
    }

    protected override void InitializeTranslator()
    {  
      m_RoutedMsgBuffer.ReadFromDisk(); // Read orders off file as the "queue"
      m_AstmImpl.Initialize(this); // Results stuff

      if(m_params["download_type"] !="QueryBased")//When we need to download regardless of "Query" then add all the persisted orders to be downloaded 
      {
        List<xAstmQueueEntry> orders = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName);
        foreach(xAstmQueueEntry itm in orders)
        {
          m_DeviceMsgQue.Add(itm);
        }
      }

      vmMsg.Value = null;
      m_ThreadToDevice = ThreadProcImpl.CreateThread("OutFrameQue-" + ModuleName, new Action<ManualResetEvent>(ToDeviceQueProc));
    }

    protected override void DestroyTranslator()
    {
      try
      {
        base.LinkState = eLinkState.SHUTTING_DOWN;

        if(m_ThreadToDevice != null)
        {
          m_ThreadToDevice.Stop();
          m_ThreadToDevice.WaitForExit(-1);
        }
        m_AstmImpl.Destroy();
      }
      finally
      {
        base.LinkState = eLinkState.DISCONNECTED;
      }
    }
  }
  // ---------------------------------------------------------------------------
}
