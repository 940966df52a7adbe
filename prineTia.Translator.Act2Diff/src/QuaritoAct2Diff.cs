/*
 * Turns instrument results received over ASTM into routed wire messages. Bytes from the connector
 * go to the ASTM engine, which calls back into OnAstmMessageReceived once a message is complete.
 * That method rewrites the patient and order records, serializes the storage once and posts it to
 * every configured destination route and to the data server. The resource uid is set when the
 * resource opens and is used for every write to the device. InitializeTranslator must run before
 * any message arrives, because it registers this object as the ASTM callback and loads m_Routes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using prineTia.Framework;

namespace prineTia.Translator.Act2Diff
{
  public class QuaritoAct2Diff : xTranslatorBase, IAstm1381Callback
  {
    /// <summary>
    /// Parses device bytes and reports back through the IAstm1381Callback members below, once
    /// Initialize(this) has run.
    /// </summary>
    private xAstm1381Impl m_AstmImpl = new xAstm1381Impl();
    /// <summary>
    /// Guid.Empty until xmResourceOpen and again after xmResourceClosed; both SendToDevice
    /// overloads write to this resource.
    /// </summary>
    private Guid m_ResourceUid = Guid.Empty;
    /// <summary>
    /// Null until InitializeTranslator fills it; each completed result message is posted to every
    /// entry.
    /// </summary>
    List<xModule> m_Routes;
      

    #region IAstm1381Callback

    void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
    {
    }

    void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
    {
    }

    void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
    {
      // Only messages without a query record are treated as results; a message that carries a
      // query is dropped with no reply and no log.
      var query = storage_.Header.Queries.FirstOrDefault();
      if (query == null)
      {

        {
          {
            // The storage is serialized into a throwaway buffer only to log its raw text before
            // any field is rewritten.
            PacketBuffer pb111 = new PacketBuffer();
            PacketBuffer buffer2 = storage_.Serialize(pb111);
            string f = buffer2.GetRangeCopyAsString(0, buffer2.Length);
            m_log.Debug4(f);
            foreach (var p in storage_.Header.Patients)
            {
              // The return leaves the whole handler, so nothing in this message is forwarded,
              // including patients already rewritten earlier in the loop.
              if (p.f03_PracticeId == "BCK")
              {
                //QC Background Check - Dont map a result
                //also the bck is sent 30 minutes before a Qc Sample Lot #, 
                //So if we map it, the real Qc Lot # will not map
                m_log.Debug4("Background Check: ");
                return;
              }
              // Any lab id other than the empty string, null included, is taken as a control (QC)
              // record; an empty lab id is a patient sample.
              if (p.f04_LabId != string.Empty)
              {

                string lotNumber = string.Empty;
                string controlLevel = string.Empty;
                // Only the first order's specimen ids are read, so the patient needs at least one
                // order. With fewer than two ids, the lab id becomes the lot and the level stays
                // empty.
                if (p.Orders[0].f03_SpecimenIds.Count < 2)
                {
                  //Found Lot Order Id with out control level specified
                  m_log.Debug4("Received Control Lot #" + p.f04_LabId + " without level");
                  lotNumber = p.f04_LabId;
                }
                else
                {
                  m_log.Debug4("QC Sample Lot #: " + p.Orders[0].f03_SpecimenIds[0] + " Level: " + p.Orders[0].f03_SpecimenIds[1]);
                  lotNumber = p.Orders[0].f03_SpecimenIds[0];
                  controlLevel = p.Orders[0].f03_SpecimenIds[1];
                }
                // The match is case-sensitive: "L" gives "10" and "H" gives "12". "N", an empty
                // level, "l" and any other value all give "11".
                switch (controlLevel)
                {
                  case "N":
                    p.f36x_PatientType = "11";
                    break;
                  case "L":
                    p.f36x_PatientType = "10";
                    break;
                  case "H":
                    p.f36x_PatientType = "12";
                    break;
                  default:
                    p.f36x_PatientType = "11";
                    break;
                }

                // Padding to nine characters lets the Substring below never throw. Lot "AB12"
                // becomes "AB12" plus five spaces, which Trim removes again; a 12-character lot
                // keeps only its first nine characters.
                if (lotNumber.Length < 9)
                {
                  lotNumber = lotNumber.PadRight(9);
                }

                // Ten digits of local month, day, hour, minute and second, then up to nine lot
                // characters, so the id is at most 19 characters long. Every order of this patient
                // gets the same id.
                string specId = DateTime.Now.ToString("MMddHHmmss") + lotNumber.Substring(0,9).Trim();

                foreach (var o in p.Orders)
                {
                  // The instrument's first specimen id is copied out before it is overwritten with
                  // specId two lines below; swapping these steps would lose it. Every order needs
                  // at least one specimen id.
                  o.f04_InstumentSpecimenIds = new List<string>() { o.f03_SpecimenIds[0] };

                  o.f16_SpecimenDescriptor.c01_SpecimenType = "BLD";
                  o.f23_ResultsReportTimestamp = DateTime.Now;
                  o.f26_RecordType = "F";
                  o.f03_SpecimenIds[0] = specId;
                }
              }
              else
              {

                //Patient/Sample
                //Find Order, add it to the test ids
                foreach (var o in p.Orders)
                {
                  // Whatever tests the instrument listed are replaced by a single CBC test entry.
                  o.f05_TestIds.Clear();
                  o.f05_TestIds.Add(new xAstmTestInfo(storage_) { c04_TestCode = "CBC" });
                  o.f16_SpecimenDescriptor.c01_SpecimenType = "BLD";
                  o.f23_ResultsReportTimestamp = DateTime.Now;
                  o.f26_RecordType = "F";

                }
              }
            }
            // pb is filled while w2's initializer serializes the storage, and w then copies from
            // the same pb, so w2 has to be built first.
            PacketBuffer pb = new PacketBuffer();
            // The tunnel copy is sent as from this module. Its recipient is filled in per route
            // below.
            xwmTunnel w2 = new xwmTunnel
            {
              MessageUid = Guid.NewGuid(),
              SendingEntityUidType = kvKey.UidModule,
              SendingEntityUid = ModuleUid,
              RecipientEntityUidType = kvKey.UidModule,
              BlobType = kvKey.WireResults,
              BinaryBlob = storage_.Serialize(pb).GetRangeCopy(0, pb.Length)
            };

            // The regular copy is sent as from the engine to a device with an empty recipient uid,
            // and names this module as its source device.
            xwmResults w = new xwmResults
            {
              MessageUid = Guid.NewGuid(),
              SendingEntityUidType = kvKey.UidEngine,
              SendingEntityUid = ConfigDb.Instance.EngineUid,
              RecipientEntityUidType = kvKey.UidDevice,
              RecipientEntityUid = Guid.Empty,
              SourceDeviceUid = ModuleUid,
              BlobType = kvKey.WireResults,
              BinaryBlob = pb.GetRangeCopy(0, pb.Length)
            };


            foreach (var rm in m_Routes)
            {
              // Each route's own parameters pick the message form. A route with device_type
              // "Tunnel" gets the tunnel copy; a missing setting counts as "None" and gets the
              // regular results message.
              var rP = ConfigDb.Instance.ReadParams(rm.module_type, rm.module_subtype, rm.module_name);
              m_log.Debug4("Checking for device_type tunnel on " + rm.module_name);
              if (rP.ParamString("device_type", "None") == "Tunnel")
              {
                // The same w2 object is reused for every tunnel route, with its recipient
                // overwritten before each post.
                w2.RecipientEntityUid = rm.module_uid;
                PostToParent(new xmRoutedWireMessage(ModuleUid, rm.module_uid, w2));
              }
              else
              {
                PostToParent(new xmRoutedWireMessage(ModuleUid, rm.module_uid, w));
              }
            }
            // The data server always gets the regular copy as well, whether or not it is among the
            // routes.
            PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, w));
          }
        }
      }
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
      // Before the resource opens, or after it closes, m_ResourceUid is Guid.Empty and the write
      // goes to that uid.
      WriteDataToConnector(m_ResourceUid, val_);
    }

    void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_)
    {
      WriteDataToConnector(m_ResourceUid, frameUid_, pb_);
    }

    #endregion // IAstm1381Callback


    #region Message Handlers
    #region ConnectToResource

    private void ConnectToResource()
    {
      // This only requests the open. The connector answers with xmResourceOpen, or with an
      // xmTransportError if the open fails.
      LinkState = eLinkState.eOpening;
      m_Connector.Post(new xmOpenResource(ModuleUid));
    }

    private void HandleMessage(xmResourceOpen xm_)
    {
      m_log.Debug4("Connected");
      m_ResourceUid = xm_.ResourceUid;
      LinkState = eLinkState.eOpen;
      // The ASTM engine is set idle only after the resource uid is known, so any frames it sends
      // have somewhere to go.
      m_AstmImpl.AstmLinkState = eAstmLinkState.eIdle;
    }

    private void HandleMessage(xmResourceClosed xm_)
    {
      m_log.Debug4("Disconnected");
      // Only the uid is cleared. LinkState and the ASTM link state are left as they were, and no
      // reconnect is tried.
      m_ResourceUid = Guid.Empty;
    }

    private void HandleMessage(xmDataAvailable xm_)
    {
      // Send the data to the AstmImpl for processing..
      m_AstmImpl.HandleNewData(xm_.Data);
    }

    private void HandleMessage(xmError xm_)
    {
      // Check it out - if it's a transport error, shut down the Astm
      if (xm_ is xmTransportError errm)
      {
        eTransportError tvErr = errm.TransportError;

        // Only a missing resource or a failed open closes the link and marks ASTM disconnected;
        // every other transport error leaves both states unchanged.
        switch (tvErr)
        {
          case eTransportError.eResourceNotExists:
          case eTransportError.eOpenFailed:
          {
            LinkState = eLinkState.eClosed;
            m_AstmImpl.AstmLinkState = eAstmLinkState.eDisconnected;
            break;
          }

          default:
          {
            // Continue as normal
            break;
          }
        }
      }
      else
      {
        // Non-transport errors are handled by the parent.
        PostToParent(xm_);
      }
    }
    #endregion // ConnectToResource
    #region Run
    public override void ReceiveMessage(xmIMessage xm_)
    {
      // The runtime type picks the most specific overload, so an xmTransportError arrives in the
      // xmError handler. A type with no matching overload throws at runtime.
      HandleMessage((dynamic)xm_);
    }

    private void HandleMessage(xmRun xm_)
    {
      ConnectToResource();
    }
    #endregion // Run
    #region xmDeviceInfoReq

    private void HandleMessage(xmDeviceInfoReq xm_)
    {
      // Create a message and post it to our parent..
      var xm2 = new xmDeviceInfoAvailable(ModuleUid);
      xm2.DevInfo = new DeviceInfo { DeviceUid = ModuleUid, DeviceType = kvDeviceType.Instrument, DeviceName = ModuleName, DeviceDesc = m_module.description };
      PostToParent(xm2);
    }
    #endregion // xmDeviceInfoReq

    #region xmRoutedWireMessage

    /// <summary>
    /// Order downloads are answered with an eInvalid status. Every other routed message is ignored,
    /// so this translator only sends results.
    /// </summary>
    private void HandleMessage(xmRoutedWireMessage xm_)
    {
      if (xm_.xwmMessage is xwmOrder)
      {
        SendStatusMessage(xm_.xwmMessage.MessageUid, kvStatusCode.eInvalid, "Act 2 Diff cannot accept Downloads of Orders");
        return;
      }
    }
    #endregion // xmRoutedWireMessage
    #endregion // Message Handlers

    #region Generic Threads
    private void ProcessDeviceQue()
    {
    }

    #endregion // Generic Threads

    #region Constructors

    public QuaritoAct2Diff(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
    {
    }

    #endregion // Constructors
    #region Overrides of xTranslatorBase

    protected override void InitializeTranslator()
    {
      // Registers this object for callbacks before any data can reach the ASTM engine.
      m_AstmImpl.Initialize(this);

      // Routes are read once, so route changes take effect only when the translator is initialized
      // again.
      m_Routes = ConfigDb.Instance.GetDestinationRoutesFor(ModuleName);
      m_log.Debug4("Found " + m_Routes.Count.ToString() + " Routes");
      foreach (var m in m_Routes)
      {
        m_log.Debug4(m.module_name);
      }
    }

    protected override void DestroyTranslator()
    {
      // The finally block leaves the link eClosed even if shutting down the ASTM engine throws.
      try
      {
        LinkState = eLinkState.eClosing;

        // Shutdown the Astm
        m_AstmImpl.Destroy();
      }
      finally
      {
        LinkState = eLinkState.eClosed;

      }
    }

    #endregion // Overrides of xBase
  }
}
