/*
 * Connects the host framework's messages to an ASTM link with an instrument. Incoming routed
 * orders are deserialized and adjusted. Depending on the download_type parameter they are kept in
 * a disk-backed buffer, put on the device queue, or both. A background thread checks once a second
 * and, while connected with nothing in flight, hands the head of the queue to the ASTM engine.
 * vmMsg holds the entry in flight, and the ASTM sent and fail callbacks clear it so the next entry
 * can go. Instrument queries are answered from the buffer by specimen id or with an "X" status
 * reply, and result uploads are reworked and posted toward the data server.
 */
namespace prineTia.Translator.Architect
{
  using System;
  using System.Collections.Generic;
  using System.Linq;

  using prineTia.Framework;

  public class QuaritoArchitect : xTranslatorBase, IAstm1381Callback
  {
    #region Members
    /// <summary>
    /// ASTM protocol engine; it reports back through the IAstm1381Callback members below and writes
    /// to the device through SendToDevice.
    /// </summary>
    private xAstm1381Impl m_AstmImpl = new xAstm1381Impl();
    /// <summary>
    /// Orders that survive restarts, stored in a file named after the module in the database
    /// directory; an entry leaves it only when the instrument accepts it and it has a non-empty
    /// MessageUid.
    /// </summary>
    private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;
    /// <summary>
    /// Entries waiting for the instrument; the head stays here while in flight and is removed only
    /// by the sent or fail callbacks.
    /// </summary>
    private SyncList<xAstmQueueEntry> m_DeviceMsgQue = new SyncList<xAstmQueueEntry>();
    /// <summary>
    /// Entry currently in flight, or null when idle; the sender thread takes a new entry only while
    /// this is null.
    /// </summary>
    private VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();
    private ThreadProcImpl m_ThreadToDevice;
    /// <summary>
    /// Empty until xmResourceOpen is handled, and reset to empty by xmResourceClosed.
    /// </summary>
    private Guid m_ResourceUid = Guid.Empty;
    #region Const
    /// <summary>
    /// Type marker for a reply to a query with no matching order, so ProcessDeviceQue can tell it
    /// apart from a real order.
    /// </summary>
    private const string m_DummyQuery = "internal-dummy-query-type";
    #endregion Const
    #endregion Members
    #region Constructor
    public QuaritoArchitect(xModule module_, xParamDictionary params_, IPluginActivator activator_)
      : base(module_, params_, activator_)
    {
      this.m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(this.m_log, System.IO.Path.Combine(ConfigDb.Instance.DatabaseDir, this.ModuleName + "-queue.db"));
    }

    #endregion

    #region Methods

    #region Module Handlers

    protected override void InitializeTranslator()
    {
      // Persisted entries must be loaded before the buffer is searched below.
      this.m_RoutedMsgBuffer.ReadFromDisk();

      m_AstmImpl.Initialize(this);

      // In every mode except QueryBased, persisted orders are queued again at startup; in
      // QueryBased mode they wait until the instrument asks for them.
      if (this.m_params["download_type"] != "QueryBased")
      {
        List<xAstmQueueEntry> orders = m_RoutedMsgBuffer.Find(((xAstmQueueEntry itm) =>
        {
          return (itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName);
        }));

        this.Log.Debug1($"Preparing {orders.Count} que entries for auto download");

        foreach (xAstmQueueEntry rqe in orders)
        {
          this.m_DeviceMsgQue.Add(rqe);
        }
      }

      // Start idle so the sender thread can take the first queued entry.
      vmMsg.Value = null;

      // The thread is created last, after the queue and the ASTM engine are ready.
      this.m_ThreadToDevice = ThreadProcImpl.CreateThread($"ArchitectOut-{this.ModuleName}", ToDeviceQueProc);
    }

    protected override void DestroyTranslator()
    {
      try
      {
        // The finally block leaves the link marked disconnected even if stopping the thread or the
        // ASTM engine throws.
        this.LinkState = eLinkState.eDestroying;

        if (this.m_ThreadToDevice != null)
        {
          this.m_ThreadToDevice.Stop();
          this.m_ThreadToDevice.WaitForExit();
        }

        this.m_AstmImpl.Destroy();
      }
      finally
      {
        this.LinkState = eLinkState.eDisconnected;
      }
    }

    #endregion Module Handlers

    #region Astm1381 Callback

    void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
    {
      // A null vmMsg means nothing was taken from the queue, so there is nothing to complete.
      if (this.vmMsg.Value != null)
      {
        this.m_DeviceMsgQue.Remove(this.vmMsg.Value);

        // Dummy query replies carry Guid.Empty, so they are neither reported nor removed from the
        // disk buffer, which never held them.
        if (vmMsg.Value.MessageUid != Guid.Empty)
        {
          this.SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.eAUSendComplete, "Download Complete");
          this.m_RoutedMsgBuffer.Remove(this.vmMsg.Value);
        }

        this.vmMsg.Value = null;
      }

    }

    void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
    {
      if (this.vmMsg.Value == null)
        return;
      // The entry is reported as failed and dropped from the send queue; the disk buffer is not
      // touched here.
      this.SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.eFail, $"Instrument Nak'ed message");
      this.m_DeviceMsgQue.Remove(this.vmMsg.Value);
      this.vmMsg.Value = null;
    }

    void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
    {
      // Only the first query record is used; a message with one is handled as a host query,
      // otherwise as a result upload.
      xAstmQuery query = storage_.Header.Queries.FirstOrDefault();

      PacketBuffer pb = new PacketBuffer();
      pb = storage_.Serialize(pb);
      this.m_log.Debug1($"Astm Message Received: {System.Environment.NewLine}{pb.GetRangeCopyAsString(0, pb.Length)}");

      bool matchFound = false;

      if (query != null)
      {
        // The query's starting range specimen id selects the persisted order; a non-null entry is
        // queued as the answer.
        xAstmQueueEntry qe = xAstmUtil.makeQueue(query.f03_StartingRangeId.c02_SpecimenId, m_RoutedMsgBuffer);

        if (qe != null)
        {
          this.m_DeviceMsgQue.Add(qe);
          matchFound = true;
        }

        if (!matchFound)
        {
          xAstmQuery q = storage_.Header.Queries.FirstOrDefault();

          if (q == null)
            throw new Exception("No Query records present");

          q.f13_StatusCode = "X";  // Request for information not currently on file

          // With no match, the instrument's own message is sent back, its query status set to X,
          // tagged with the dummy type and an empty MessageUid.
          xAstmQueueEntry xm = new xAstmQueueEntry();
          xm.MessageUid = System.Guid.Empty;
          xm.ContainerXwmType = m_DummyQuery;
          xm.Storage = storage_;

          this.m_DeviceMsgQue.Add(xm);
          return;
        }
      }
      else
      {
        // Result upload path: every order of every patient is reworked before the whole message is
        // forwarded.
        foreach (xAstmPatient xp in storage_.Header.Patients)
        {
          foreach (xAstmOrder xo in xp.Orders)
          {
            // Action code Q sets patient type 12, which later makes the patient's lab id come from
            // extra component 5 of the result's first test id; any other order gets action code N.
            if (xo.f12_ActionCode == "Q")
            {
              xp.f36x_PatientType = "12";
            }
            else
            {
              xo.f12_ActionCode = "N";
            }

            string specimenType = string.Empty;

            xo.f16_SpecimenDescriptor.c01_SpecimenType = specimenType;

            string flag = string.Empty;

            if (xo.Results.Count == 0)
            {
              xAstmResult res = new xAstmResult(storage_);
              res.f02_SequenceNr = 1;
              res.f03_TestIds.Add(xo.f05_TestIds[0]);
              res.f03_TestIds[0].ExtraComps.AddRange(new string[] { "", "", "", "F" });
              
              //set the noresult to a blank string to make architect happy.
              res.f04_ResulValues.Add("");
              flag = "I";
              res.f07_ResultAbnormal.Add("I");
              res.f09_ResultStatus = "F";
              xo.Results.Add(res);
            }

            foreach (xAstmResult res in xo.Results)
            {
              if (res.f04_ResulValues.Count > 0)
              {
                string type = string.Empty;

                // The seventh extra component (index 6), when present, is the result type and is
                // prefixed to the test code unless it is F; for example type "D" turns test code
                // "TSH" into "DTSH", while an absent type adds nothing.
                if (res.f03_TestIds[0].ExtraComps.Count > 6)
                {
                  type = res.f03_TestIds[0].ExtraComps[6];
                }

                if (type != "F")    //  if we are flipping the result then modify the test name
                {
                  res.f03_TestIds[0].c04_TestCode = type + res.f03_TestIds[0].c04_TestCode;
                  this.m_log.Debug($"Result Type: {type} Test Code modified to:{res.f03_TestIds[0].c04_TestCode}");
                }
                res.f09_ResultStatus = "F";
              }

              if (xp.f36x_PatientType == "12")
              {
                xp.f04_LabId = res.f03_TestIds[0].ExtraComps[5];
              }

              // HIGH and > become H, LOW and < become L, HH and LL are kept, and any other flag
              // passes through unchanged.
              switch (res.f07_ResultAbnormal[0])
              {
                case "HIGH":
                  flag = "H";
                  break;
                case "HH":
                  flag = "HH";
                  break;
                case "LOW":
                  flag = "L";
                  break;
                case "LL":
                  flag = "LL";
                  break;

                case "<":
                  flag = "L";
                  break;
                case ">":
                  flag = "H";
                  break;
                default:
                  flag = res.f07_ResultAbnormal[0];
                  break;
              }

              res.f07_ResultAbnormal[0] = flag;
            }
          }
        }

        PacketBuffer pbuff = new PacketBuffer();
        // The reworked message is serialized into a results blob sent from this engine, with this
        // module as the source and an empty workstation recipient.
        xwmResults blob = new xwmResults()
        {
          MessageUid = Guid.NewGuid(),

          SendingEntityUidType = kvKey.eEntityUid,
          SendingEntityUid = ConfigDb.Instance.EngineUid,

          RecipientEntityUidType = kvKey.eWorkstationUid,
          RecipientEntityUid = Guid.Empty,

          SourceDeviceUid = this.ModuleUid,

          BlobType = kvKey.eAstmStorage,
          BinaryBlob = storage_.Serialize(pbuff).GetRangeCopy(0, pbuff.Length)
        };

        PostToParent(new xmRoutedWireMessage(this.ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, blob));
      }
    }

    ILogger IAstm1381Callback.ProvideLogger()
    {
      return this.m_log;
    }

    string IAstm1381Callback.ProvideModuleName()
    {
      return this.ModuleName;
    }

    void IAstm1381Callback.SendToDevice(eAstmControlChar val_)
    {
      // Writes target whichever resource is open; m_ResourceUid stays empty until a connection
      // exists.
      this.WriteDataToConnector(this.m_ResourceUid, val_);
    }

    void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_)
    {
      this.WriteDataToConnector(this.m_ResourceUid, frameUid_, pb_);
    }

    #endregion;

    #region Dynamic Handler
    private void ConnectToResource()
    {
      this.LinkState = eLinkState.eConnecting;
      // This only marks the link as connecting; LinkState becomes eConnected when xmResourceOpen
      // is handled.
      m_Connector.Post(new xmOpenResource(this.ModuleUid));
    }

    private void HandleMessage(xmResourceOpen xm_)
    {
      this.m_log.Debug4($"Connected");
      this.m_ResourceUid = xm_.ResourceUid;
      this.LinkState = eLinkState.eConnected;
      // Both the translator and the ASTM engine are marked connected, and the sender thread only
      // sends while LinkState is eConnected.
      this.m_AstmImpl.AstmLinkState = eAstmLinkState.eConnected;
    }

    private void HandleMessage(xmResourceClosed xm_)
    {
      this.m_log.Debug4($"Disconnected");
      this.m_ResourceUid = Guid.Empty;
    }

    private void HandleMessage(xmDataAvailable xm_)
    {
      this.m_AstmImpl.HandleNewData(xm_.Data);
    }

    private void HandleMessage(xmError xm_)
    {
      if (xm_ is xmTransportError)
      {
        xmTransportError err = xm_ as xmTransportError;

        // eShutdown reconnects at once; eConnectLost only marks the link down and clears the
        // in-flight entry, which stays at the head of the queue and is taken again once LinkState
        // is back to eConnected.
        switch (err.TransportError)
        {
          case eTransportError.eShutdown:
            this.LinkState = eLinkState.eDisconnected;

            this.m_AstmImpl.AstmLinkState = eAstmLinkState.eDisconnected;

            this.ConnectToResource();

            break;

          case eTransportError.eConnectLost:
            this.LinkState = eLinkState.eDisconnected;
            this.m_AstmImpl.AstmLinkState = eAstmLinkState.eDisconnected;

            if (this.vmMsg.Value != null)
            {
              this.SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.eFail, "Access II disconnected preventing an upload or order " + err.Message + " prineTia will attempt to reconnect and send this message");
            }
            vmMsg.Value = null;
            break;
        }
      }
      else
      {
        // Errors other than transport errors are passed to the parent unchanged.
        this.PostToParent(xm_);
      }
    }

    public override void ReceiveMessage(xmIMessage xm_)
    {
      // The dynamic cast picks the HandleMessage overload matching the message's runtime type; a
      // type with no matching overload raises a runtime binder exception.
      this.HandleMessage((dynamic)xm_);
    }

    private void HandleMessage(xmRun xm_)
    {
      this.ConnectToResource();
    }

    private void HandleMessage(xmDeviceInfoReq xm_)
    {
      xmDeviceInfoAvailable devInfo = new xmDeviceInfoAvailable(this.ModuleUid);

      devInfo.DevInfo = new DeviceInfo();
      devInfo.DevInfo.DeviceUid = this.ModuleUid;
      devInfo.DevInfo.DeviceType = kvDeviceType.eTranslator;
      devInfo.DevInfo.DeviceName = this.ModuleName;
      devInfo.DevInfo.DeviceDesc = this.m_module.description;
      this.PostToParent(devInfo);
    }

    private void HandleMessage(xmRoutedWireMessage xm_)
    {
      // Only routed xwmOrder messages are handled; other routed messages are ignored.
      if (xm_.xwmMessage is xwmOrder)
      {
        xwmOrder xwm = xm_.xwmMessage as xwmOrder;

        PacketBuffer pb = new PacketBuffer(xwm.BinaryBlob);

        xAstmStorage storage = new xAstmStorage();

        // An order that cannot be deserialized is logged and dropped.
        if (storage.Deserialize(pb) == false)
        {
          this.m_log.Error($"Unable to deserilize ASTM from {xwm.GetType()}, {xwm.MessageUid}");
          return;
        }

        // The header version and patient date format are set before storing, and each order gets a
        // blank priority entry.
        storage.Header.f13_Version = "1";

        foreach (xAstmPatient xap in storage.Header.Patients)
        {
          xap.FormatDateTime_f08 = "yyyyMMdd";
          foreach (xAstmOrder xao in xap.Orders)
          {
            xao.f06_Priorities.Add(" ");
          }
        }


        xAstmQueueEntry qe = new xAstmQueueEntry()
        {
          ContainerXwmType = xwm.GetType().AssemblyQualifiedName,
          MessageUid = xwm.MessageUid,
          Storage = storage
        };

        // Auto and Manual both store and queue the order, QueryBased only stores it, and
        // UploadOnly or any other value discards it.
        switch (this.m_params["download_type"])
        {
          case "QueryBased":
            this.m_RoutedMsgBuffer.Add(qe);
            break;
          case "Auto":
            this.m_RoutedMsgBuffer.Add(qe);
            this.m_DeviceMsgQue.Add(qe);
            break;
          case "Manual":
            this.m_RoutedMsgBuffer.Add(qe);
            this.m_DeviceMsgQue.Add(qe);
            break;
          case "UploadOnly":
            this.m_log.Debug("Order received for an Upload Only Instrument");
            break;
          default:
            break;
        }
      }
    }

    private void ProcessDeviceQue()
    {
      // Peek leaves the entry in the queue; it is removed only when the ASTM engine reports the
      // send as done or failed.
      xAstmQueueEntry xm = this.m_DeviceMsgQue.Peek();

      if (xm == null)
        return;

      this.vmMsg.Value = xm;
      PacketBuffer pb = new PacketBuffer();
      // Real orders get record type Q and the date format reapplied before sending, while dummy
      // query replies are sent as they are.
      if (xm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName)
      {
        foreach (xAstmPatient xp in xm.Storage.Header.Patients)
        {
          xp.FormatDateTime_f08 = "yyyyMMdd";

          foreach (xAstmOrder xo in xp.Orders)
          {
            xo.f26_RecordType = "Q";
          }
        }

        pb = new PacketBuffer();
        pb = xm.Storage.Serialize(pb);
        this.m_log.Debug1($"Queing ASTM Message: {System.Environment.NewLine}{pb.GetRangeCopyAsString(0, pb.Length)}");

        m_AstmImpl.QueMessageToDevice(xm.Storage);
      }
      else if (xm.ContainerXwmType == m_DummyQuery)
      {
        pb = new PacketBuffer();
        pb = xm.Storage.Serialize(pb);
        this.m_log.Debug1($"Queing ASTM Message: {System.Environment.NewLine}{pb.GetRangeCopyAsString(0, pb.Length)}");

        m_AstmImpl.QueMessageToDevice(xm.Storage);
      }
    }

    private void ToDeviceQueProc(System.Threading.ManualResetEvent exitEvent_)
    {
      do
      {
        // The wait for the exit signal also sets the one-second polling interval.
        if (exitEvent_.WaitOne(1000))
          break;

        if (this.LinkState == eLinkState.eConnected)
        {
          if (m_DeviceMsgQue.isEmpty == false)
          {
            if (vmMsg.Value == null)
            {
              ProcessDeviceQue();
            }
          }
        }

      } while (true);
    }

    #endregion

    #endregion Methods
  }
}
