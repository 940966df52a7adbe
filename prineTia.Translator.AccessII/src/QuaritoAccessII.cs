/*
 * Connects a module to an instrument over a connector resource, passes the raw bytes to an ASTM
 * protocol object, and serves as that object's callback. Routed orders are parsed into queue
 * entries and kept in a disk-backed buffer. Depending on download_type, they are also placed on an
 * in-memory device queue. A background thread sends one entry at a time, and the sent and fail
 * callbacks clear the in-flight slot so the next one can go. Instrument queries are answered from
 * the disk-backed buffer by specimen id, and uploaded results are normalized and posted to the
 * data server as an xwmResults message.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using prineTia.Framework;
using System.IO;

namespace prineTia.Translator.AccessII {
  /// <summary>
  /// String constants for specimen types. Five of them (Amniotic, Blood, Plasma, Serum, Urine)
  /// match the full names that ProcessDeviceQue writes into outgoing orders.
  /// </summary>
  public class AccessSpecimenType {
    public const string Amniotic = "Amniotic";
    public const string Blood = "Blood";
    public const string Cervical = "Cervical";
    public const string CSF = "CSF";
    public const string Plasma = "Plasma";
    public const string Saliva = "Saliva";
    public const string Serum = "Serum";
    public const string Synovial = "Synovial";
    public const string Urethral = "Urethral";
    public const string Urine = "Urine";
    public const string Ratio = "Ratio";
    public const string Other = "Other";
    public AccessSpecimenType() {
    }
  }

  public class QuaritoAccessII : xTranslatorBase, IAstm1381Callback {
    /// <summary>
    /// Persists routed entries in ModuleName-queue.db under the database directory. Entries are
    /// removed only after a successful send, so a failed or interrupted download stays available
    /// for a later query or a restart.
    /// </summary>
    DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;
    xAstm1381Impl m_AstmImpl = new xAstm1381Impl();
    ThreadProcImpl m_ThreadToDevice;
    /// <summary>
    /// Entries waiting for the device. ProcessDeviceQue only peeks, so an entry stays here until
    /// the sent or fail callback removes it.
    /// </summary>
    SyncList<xAstmQueueEntry> m_DeviceMsgQue = new SyncList<xAstmQueueEntry>();
    /// <summary>
    /// The single entry currently being sent. Null means the link is free, and ToDeviceQueProc
    /// starts nothing new while it is set.
    /// </summary>
    VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();

    /// <summary>
    /// Empty until xmResourceOpen arrives and empty again after xmResourceClosed. Every write to
    /// the device goes to this id.
    /// </summary>
    Guid m_ResourceUid = Guid.Empty;

    public QuaritoAccessII(prineTia.Framework.xModule module_, prineTia.Framework.xParamDictionary params_, prineTia.Framework.IPluginActivator activator_)
      : base(module_, params_, activator_) {
      m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db"));
    }

    #region IAstm1381Callback implementation

    /// <summary>
    /// Completes the in-flight entry by removing it from the device queue. For entries with a real
    /// MessageUid, the sender also gets SUCCESS and the persisted copy is dropped. Query replies
    /// built with Guid.Empty skip both steps, because they were never persisted.
    /// </summary>
    void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_) {
      if (vmMsg.Value != null) {
        m_DeviceMsgQue.Remove(vmMsg.Value);
        if (vmMsg.Value.MessageUid != Guid.Empty) {
          SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.SUCCESS, "Download Successful", kvErrorCode.NONE);
          m_RoutedMsgBuffer.Remove(vmMsg.Value);
        }
        vmMsg.Value = null;
      }
    }
    /// <summary>
    /// Unlike the sent path, the entry is not removed from the disk-backed buffer, so it can be
    /// sent again after a restart or on a later query.
    /// </summary>
    void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_) {
      if (vmMsg.Value != null) {
        if (vmMsg.Value.MessageUid != Guid.Empty) {
          SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.FAIL, "Instrument Nak'ed message", kvErrorCode.NONE);
        }
        m_DeviceMsgQue.Remove(vmMsg.Value);
        vmMsg.Value = null;
      }
    }
    /// <summary>
    /// A header carrying a query is answered; anything else is treated as a result upload. Any
    /// exception is logged with its stack trace and the message is dropped.
    /// </summary>
    void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_) {
      PacketBuffer pb = new PacketBuffer();
      pb = storage_.Serialize(pb);
      m_log.Debug1("Astm Message Received: " + Environment.NewLine + pb.GetRangeCopyAsString(0, pb.Length));
      try {
        xAstmQuery qry = storage_.Header.Queries.FirstOrDefault();
        bool fall_through = false;
        if (qry != null) {
          m_log.Debug("Processing Instrument Query: " + qry.f03_StartingRangeId.c02_SpecimenId);
          // Looks up the trimmed specimen id among the persisted orders. When the lookup returns
          // null, the reply built below is a storage holding only a terminator with code F.
          xAstmQueueEntry qe = xAstmUtil.makeQueue(qry.f03_StartingRangeId.c02_SpecimenId.Trim(), m_RoutedMsgBuffer);
          if (qe != null) {
            m_log.Debug("Queuing: " + qry.f03_StartingRangeId.c02_SpecimenId);
            m_DeviceMsgQue.Add(qe);
          } else
            fall_through = true;
          if (fall_through) {
            xAstmStorage response_storage = new xAstmStorage();
            response_storage.Terminator.f03_TerminationCode = "F";
            xAstmQueueEntry new_qe = new xAstmQueueEntry();
            new_qe.MessageUid = Guid.Empty;
            new_qe.ContainerXwmType = typeof(xwmOrder).AssemblyQualifiedName;
            new_qe.Storage = response_storage;
            m_DeviceMsgQue.Add(new_qe);
          }
        } else {
          foreach (var patient in storage_.Header.Patients) {
            foreach (var order in patient.Orders) {
              // Any action code other than A, C or N is forced to N before the upload is
              // forwarded.
              if (order.f12_ActionCode != "A" &&
                  order.f12_ActionCode != "C" &&
                  order.f12_ActionCode != "N") {
                order.f12_ActionCode = "N";
              }
              string specimen_type = string.Empty;
              // Maps full specimen names to three-letter codes. Any other value, including one
              // that is already a code, becomes an empty string.
              switch (order.f16_SpecimenDescriptor.c01_SpecimenType) {
              case "Serum": specimen_type = "SRM"; break;
              case "Plasma": specimen_type = "PLA"; break;
              case "Urine": specimen_type = "URN"; break;
              case "Blood": specimen_type = "BLD"; break;
              case "Amniotic": specimen_type = "AMN"; break;
              }
              order.f16_SpecimenDescriptor.c01_SpecimenType = specimen_type;
              // The count is taken before the loop so that interpretation results appended inside
              // it are not revisited. Example: given two results where the second holds values
              // 12.3 and Reactive, a clone with sequence 3, the test code suffixed with -I and the
              // single value Reactive is appended, while the original keeps both values.
              int rcnt = order.Results.Count;
              for (int ndx = 0; ndx < rcnt; ndx++) {
                if (order.Results[ndx].f04_ResulValues.Count > 0) {
                  string ro = order.Results[ndx].f04_ResulValues[0];
                  // These placeholder texts in the first value clear all values of that result, so
                  // no interpretation clone is made for it.
                  if (ro == "N/A" || ro == "Cancelled" || ro == "No Value") {
                    order.Results[ndx].f04_ResulValues.Clear();
                  }
                  else if (order.Results[ndx].f04_ResulValues.Count > 1) {
                    xAstmResult new_result = (xAstmResult)order.Results[ndx].Clone(storage_);
                    new_result.f02_SequenceNr = order.Results.Count + 1;
                    new_result.f03_TestIds[0].c04_TestCode = order.Results[ndx].f03_TestIds[0].c04_TestCode + "-I"; //Interpretation
                    new_result.f04_ResulValues.Clear();
                    new_result.f04_ResulValues.Add(order.Results[ndx].f04_ResulValues[1]);
                    order.Results.Add(new_result);
                  }
                }
              }
            }
          }
          PacketBuffer pb2 = new PacketBuffer();
          xwmResults res = new xwmResults();
          res.MessageUid = Guid.NewGuid();
          res.SendingEntityUidType = eXlatorEntityType.Module;
          res.SendingEntityUid = ConfigDb.Instance.EngineUid;
          res.RecipientEntityUidType = eXlatorEntityType.Router;
          // The recipient is the router with an empty uid; the routed wrapper below addresses the
          // message to the data server.
          res.RecipientEntityUid = Guid.Empty;
          res.SourceDeviceUid = ModuleUid;
          res.BlobType = kvKey.AstmTextPkt;
          // The modified storage is serialized again, so the forwarded blob carries the mapped
          // codes and the added interpretation results.
          res.BinaryBlob = storage_.Serialize(pb2).GetRangeCopy(0, pb2.Length);
          xwmResults resultsMsg = res;

          PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, resultsMsg));
        }
      } catch (Exception e) {
        m_log.Error("Exception: " + e.StackTrace);
      }
    }

    ILogger IAstm1381Callback.ProvideLogger() {
      return m_log;
    }
    string IAstm1381Callback.ProvideModuleName() {
      return ModuleName;
    }
    void IAstm1381Callback.SendToDevice(eAstmControlChar val_) {
      WriteDataToConnector(m_ResourceUid, val_);
    }
    void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_) {
      WriteDataToConnector(m_ResourceUid, frameUid_, pb_);
    }
    #endregion

    private void ConnectToResource() {
      // The link stays PENDING until HandleMessage(xmResourceOpen) sets ENABLED, so the send
      // thread starts nothing in between.
      LinkState = eLinkState.PENDING; //Changes to ENABLED when we actually connect to it
      m_Connector.Post(new xmOpenResource(ModuleUid));
    }

    private void HandleMessage(xmResourceOpen xm_) {
      m_log.Debug4("Connected");
      m_ResourceUid = xm_.ResourceUid;
      LinkState = eLinkState.ENABLED;
      // The protocol state is set to IDLE on every open, replacing the RESET_CONNECTION value that
      // the error handler sets.
      m_AstmImpl.AstmLinkState = eAstmLinkState.IDLE;
    }

    private void HandleMessage(xmResourceClosed xm_) {
      m_log.Debug4("Disconnected");
      m_ResourceUid = Guid.Empty;
      LinkState = eLinkState.DISABLED;
    }

    private void HandleMessage(xmDataAvailable xm_) {
      m_log.BinaryDump("Received bytes:", xm_.Data.RawUnsafeBuffer, xm_.Data.Length);
      m_AstmImpl.HandleNewData(xm_.Data);
    }

    private void HandleMessage(xmError xm_) {
      // Only transport errors are handled here; other errors go to the parent. An unexpected close
      // reconnects at once. A lost connection resets the protocol, reports the in-flight message
      // as failed and frees the slot, but the entry itself stays on the device queue.
      if (xm_ is xmTransportError) {
        xmTransportError cme = xm_ as xmTransportError;
        if (cme.TransportError == eTransportError.ResourceClosedUnexpectedly) {
          LinkState = eLinkState.DISABLED;
          m_AstmImpl.AstmLinkState = eAstmLinkState.RESET_CONNECTION;
          ConnectToResource();
        }
        else if (cme.TransportError == eTransportError.ConnectionLost) {
          LinkState = eLinkState.DISABLED;
          m_AstmImpl.AstmLinkState = eAstmLinkState.RESET_CONNECTION;
          if (vmMsg.Value != null) {
            SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.FAIL, "Access II disconnected preventing an upload or order " + cme.Message + " prineTia will attempt to reconnect and send this message", kvErrorCode.NONE);
          }
          vmMsg.Value = null;
        }
      }
      else {
        PostToParent(xm_);
      }
    }

    private void HandleMessage(xmRun xm_) {
      ConnectToResource();
    }

    private void HandleMessage(xmDeviceInfoReq xm_) {
      xmDeviceInfoAvailable devInfoMsg = new xmDeviceInfoAvailable(ModuleUid);

      devInfoMsg.DevInfo = new DeviceInfo() {
        DeviceUid = ModuleUid,
        DeviceType = kvDeviceType.INSTRUMENT,
        DeviceName = ModuleName,
        DeviceDesc = m_module.description
      };
      PostToParent(devInfoMsg);
    }

    public override void ReceiveMessage(xmIMessage xm_) {
      // The dynamic cast makes the HandleMessage overload be chosen from the runtime type of the
      // message. A type with no matching overload raises a runtime binder exception.
      HandleMessage((dynamic)xm_); //hateful magic
    }


    private void HandleMessage(xmRoutedWireMessage xm_) {
      // Only xwmOrder payloads whose ASTM text blob deserializes are queued; other routed messages
      // are ignored.
      xwmOrder order_ = xm_.xwmMessage as xwmOrder;
      if (order_ != null) {
        if (order_.BlobType != kvKey.AstmTextPkt) {
          m_log.Error(string.Format("Bad BlobType {0}", order_.BlobType));
          return;
        }
        PacketBuffer pb = new PacketBuffer(order_.BinaryBlob, false);
        xAstmStorage storage = new xAstmStorage();
        if (!storage.Deserialize(pb, true)) {
          m_log.Error("Unable to deserilize ASTM from " + order_.GetType() + ", " + order_.MessageUid);
          return;
        }
        xAstmQueueEntry queEntry = new xAstmQueueEntry() {
          ContainerXwmType = order_.GetType().AssemblyQualifiedName,
          MessageUid = order_.MessageUid,
          Storage = storage
        };
        // QueryBased only persists the order and waits for the instrument to ask for it. Auto and
        // Manual both persist and queue for sending. UploadOnly and any unlisted value drop the
        // order.
        switch (m_params["download_type"]) {
          case "QueryBased":
            m_RoutedMsgBuffer.Add(queEntry);
            break;
          case "Auto":
            m_RoutedMsgBuffer.Add(queEntry);
            m_DeviceMsgQue.Add(queEntry);
            break;
          case "Manual":
            m_RoutedMsgBuffer.Add(queEntry);
            m_DeviceMsgQue.Add(queEntry);
            break;
          case "UploadOnly":
            m_log.Debug("Order received for an Upload Only Instrument");
            break;
        }
      }
    }

    private void ProcessDeviceQue() {
      // Peek leaves the entry at the head until the sent or fail callback removes it, which keeps
      // the queue in order while one message is outstanding.
      xAstmQueueEntry qe = m_DeviceMsgQue.Peek();
      if (qe == null) {
        return;
      }
      vmMsg.Value = qe;
      // Orders are rewritten for the device: physicians, patient type and lab id are cleared, and
      // the f08 format is set to yyyyMMdd. Specimen codes or names are mapped back to full names,
      // with unknown values becoming empty. The action code is set to A and the terminator code to
      // F. Query replies have no patients and pass through unchanged.
      if (qe.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName) {
        foreach (var patientItr in qe.Storage.Header.Patients) {
          patientItr.f14_Physicians.Clear();
          // This "patch" changes the date format sent to access
          patientItr.FormatDateTime_f08 = "yyyyMMdd";
          patientItr.f36x_PatientType = String.Empty;
          patientItr.f04_LabId = String.Empty;
          foreach (var oitr in patientItr.Orders) {
            string specimen_type = String.Empty;
            switch (oitr.f16_SpecimenDescriptor.c01_SpecimenType) {
            case "SRM": case "Serum": specimen_type = "Serum"; break;
            case "PLA": case "Plasma": specimen_type = "Plasma"; break;
            case "URN": case "Urine": specimen_type = "Urine"; break;
            case "BLD": case "Blood": specimen_type = "Blood"; break;
            case "AMN": case "Amniotic": specimen_type = "Amniotic"; break;
            }
            oitr.f16_SpecimenDescriptor.c01_SpecimenType = specimen_type;
            oitr.f12_ActionCode = "A";
            oitr.f26_RecordType = String.Empty;
          }
          qe.Storage.Terminator.f03_TerminationCode = "F";
        }
      }
      m_AstmImpl.QueMessageToDevice(qe.Storage);
    }

    void ToDeviceQueProc(ManualResetEvent exitEvent_) {
      while (true) {
        // Polls once a second and exits when the event is set. A new entry is started only while
        // the link is ENABLED and no message is in flight.
        if (exitEvent_.WaitOne(1000))
          break;
        if (LinkState == eLinkState.ENABLED) {
          if (!m_DeviceMsgQue.isEmpty) {
            if (vmMsg.Value == null) {
              ProcessDeviceQue();
            }
          }
        }
      }
    }

    protected override void InitializeTranslator() {
      // The buffer must be read from disk before the search below, or no orders would be recalled.
      // Outside QueryBased mode, every persisted order is queued again for sending.
      m_RoutedMsgBuffer.ReadFromDisk();
      m_AstmImpl.Initialize(this);
      if (m_params["download_type"] != "QueryBased") {
        List<xAstmQueueEntry> recalled_orders = m_RoutedMsgBuffer.Find((itm) => {
          return itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName;
        });
        foreach (var ro in recalled_orders) {
          m_DeviceMsgQue.Add(ro);
        }
      }
      vmMsg.Value = null;
      // The thread is created last, after the queue and the protocol object are ready.
      m_ThreadToDevice = ThreadProcImpl.CreateThread("AccessOut-" + ModuleName, ToDeviceQueProc);
    }

    protected override void DestroyTranslator() {
      try {
        LinkState = eLinkState.UNINITIALIZED;
        // The thread is stopped and awaited without a timeout before the protocol object is
        // destroyed, so the loop cannot queue into it afterwards. The finally block leaves the
        // link DISABLED even if teardown throws.
        if (m_ThreadToDevice != null) {
          m_ThreadToDevice.Stop();
          m_ThreadToDevice.WaitForExit(-1);
        }
        m_AstmImpl.Destroy();
      } finally {
        LinkState = eLinkState.DISABLED;
      }
    }
  }
}
