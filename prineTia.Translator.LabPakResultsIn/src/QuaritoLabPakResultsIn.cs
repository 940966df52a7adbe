/*
 * Receives framed HL7 results over a connector resource, logs each complete message to disk and,
 * when it is an ORU, optionally answers with an ACK, then forwards it along the configured routes
 * and to the data server as an order. Incoming bytes from xmDataAvailable collect in Buffer, and
 * getFrame cuts one VT…FS CR frame into the lines list. HandleMessage then reads the delimiters
 * from the first line and uses them to build the reply. Buffer, lines, m_DataState and the parsed
 * delimiters are shared between these steps and are only touched under Buffer.SyncRoot.
 * InitializeTranslator must run before data arrives, because the routing loop reads m_Routes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using prineTia.Framework;
using CONTROL = prineTia.Framework.eAstmControlChar;

namespace prineTia.Translator.LabPakResultsIn
{
  public class QuaritoLabPakResultsIn : xTranslatorBase
  {

    #region Fields
    /// <summary>
    /// Accumulates raw bytes until a whole frame is present; its SyncRoot guards all frame parsing.
    /// </summary>
    PacketBuffer Buffer = new PacketBuffer();
    /// <summary>
    /// Segments of the most recent complete frame, refilled by createList and read by
    /// HandleMessage.
    /// </summary>
    List<String> lines = new List<String>();
    const Int32 mshControlId = 9;
    const Int32 mshType = 08;
    const Int32 qrdSampleId = 08;

    public enum eDataState
    {
      None = 0,
      Idle = 1,
      Receiving,
      Complete
    }

    /// <summary>
    /// Idle means no frame start has been seen yet, Receiving means VT is at position 0 but FS CR
    /// has not arrived yet, and Complete means lines holds a full frame.
    /// </summary>
    eDataState m_DataState = eDataState.Idle;
    PacketBuffer m_pb = new PacketBuffer();
    Guid m_ResourceUid = Guid.Empty;
    /// <summary>
    /// Only slots 0 to 3 are filled, from the four characters after the field separator in the
    /// first segment.
    /// </summary>
    char[] m_Encoding = new char[5];
    private List<xModule> m_Routes;
    private DiskBackedSyncList<HL7LogEntry> m_DBSL;
    private Guid m_Tunnel;
    char m_fieldSeparator;
    #endregion

    #region Common Methods

    /// <summary>
    /// Runs inside the caller's lock, and the nested lock on the same SyncRoot re-enters without
    /// blocking. Bytes before VT are discarded so the frame starts at index 0. If FS CR is still
    /// missing, the state stays Receiving and the next call searches again from index 0.
    /// </summary>
    void getFrame()
    {

      lock (Buffer.SyncRoot)
      {
        if (m_DataState == eDataState.Idle)
        {
          Int32 NDx = Buffer.GetPatternPosition((byte)CONTROL.VT);
          if (NDx < 0)
          {
            return;
          }
          else if (NDx > 0)
          {
            Buffer.RemoveRange(0, NDx);
          }
          changeDataState(eDataState.Receiving);

          byte[] pattern = { (byte)CONTROL.FS, (byte)CONTROL.CR };
          Int32 DxEnd = Buffer.GetPatternPosition(0, pattern);


          if (DxEnd < 0)
          {
            return;
          }

          // For a buffer of VT, "MSH|…", CR, FS, CR, DxEnd is the index of FS. Removing DxEnd + 2
          // bytes drops everything through the trailing CR.
          createList(DxEnd);

          Buffer.RemoveRange(0, DxEnd + 2);
          changeDataState(eDataState.Complete);
        }
        else
        if (m_DataState == eDataState.Receiving)
        {

          byte[] pattern = { (byte)CONTROL.FS, (byte)CONTROL.CR };
          Int32 DxEnd = Buffer.GetPatternPosition(0, pattern);


          if (DxEnd < 0)
          {
            return;
          }

          createList(DxEnd);

          Buffer.RemoveRange(0, DxEnd + 2);
          changeDataState(eDataState.Complete);
        }
      }
    }

    /// <summary>
    /// Copies end_ - 1 bytes starting at 1, which is exactly what lies between VT and FS. The text
    /// is split on CR and any LF is stripped. Pieces shorter than 3 characters, such as the empty
    /// string after the final CR, are dropped.
    /// </summary>
    void createList(Int32 end_)
    {
      string bufferstring = Buffer.GetRangeCopyAsString(1, end_ - 1);
      string[] delimiter = { "\r" };
      string[] lines1 = bufferstring.Split(delimiter, System.StringSplitOptions.None);

      lines.Clear();

      foreach (string line in lines1)
      {
        string ll = line.Replace("\n", "");
        if (ll.Length >= 3)
        {
          lines.Add(ll);
        }
      }

    }

    public void changeDataState(eDataState state)
    {

      m_DataState = state;
      m_log.Debug1("m_DataState = " + state.ToString());

    }

    void ConnectToResource()
    {
      LinkState = eLinkState.Connecting;
      Log.Debug("Connecting to Resource");
      m_Connector.Post(new xmOpenResource(ModuleUid));

    }

    void HandleMessage(xmResourceOpen xm_)
    {
      m_log.Info("Resource open: {0}", xm_.ResourceUid);
      m_ResourceUid = xm_.ResourceUid;
      LinkState = eLinkState.Connected;
    }

    void HandleMessage(xmResourceClosed xm_)
    {
      m_log.Info("Resource closed: {0}", xm_.ResourceUid);
      m_ResourceUid = Guid.Empty;
    }

    /// <summary>
    /// Returns quietly when no full frame is available yet. Any exception after that point is
    /// logged and swallowed, so one bad message does not stop later ones.
    /// </summary>
    void HandleMessage(xmDataAvailable xm_)
    {
      lock (Buffer.SyncRoot)
      {
        Buffer.Write(xm_.Data, 0, xm_.Data.Length);
        getFrame();
        if (m_DataState == eDataState.Complete)
        {
          try
          {
            Guid MID = Guid.NewGuid();

            HL7StringStorage StringStorage = new HL7StringStorage(lines);
            StringStorage.MessageUid = MID;
            StringStorage.Status = "Received";

            HL7LogEntry LogEntry = new HL7LogEntry
            {
              ContainerXwmType = typeof(HL7LogEntry).AssemblyQualifiedName,
              MessageUid = MID,
              Timestamp = DateTime.Now,
              Storage = StringStorage
            };

            // The log entry is written with status Received before the type check, so non-ORU
            // messages are also logged.
            updateDBSL(LogEntry, "Received");

            // The state is reset before parsing, so the next frame can be read even if parsing
            // returns early.
            changeDataState(eDataState.Idle);
            m_log.Debug("Checking Message Type");

            string first_line = lines[0];

            // In a header such as "MSH|^~\&|…", index 3 is the field separator and indices 4 to 7
            // are the component, repetition, escape and subcomponent characters.
            String subencode = first_line.Substring(3, 1);
            m_fieldSeparator = subencode[0];
            subencode = first_line.Substring(4, 1);
            m_Encoding[0] = subencode[0];
            m_Encoding[1] = first_line.Substring(5, 1)[0];
            subencode = first_line.Substring(6, 1);
            m_Encoding[2] = subencode[0];
            subencode = first_line.Substring(7, 1);
            m_Encoding[3] = subencode[0];
            // After this split, index 0 is "MSH" and index 1 holds the encoding characters, so the
            // eHL7MSH constants index this array directly.
            string[] HL7Fields = first_line.Split(m_fieldSeparator);

            var subfields = returnField(HL7Fields, eHL7MSH.f08_MessageType).Split(m_Encoding[0]);

            // Only ORU is routed. Any other type is logged and dropped without an ACK or any
            // forwarding.
            switch (subfields[0])
            {
              case "ORU":
                break;
              default:
                m_log.Error("Wrong message type received: " + subfields[0]);
                return;
            }

            // The ACK header swaps the sender fields and receiver fields, so fields 4 and 5 come
            // first, followed by 2 and 3. It echoes the control ID in both MSH and MSA, with AA,
            // and is framed VT … CR FS CR.
            if (m_params.ParamBool("send_ack", "true"))
            {
              StringBuilder sb = new StringBuilder();
              m_log.Debug("Sending ACK to Host");
              PacketBuffer pbd = new PacketBuffer();
              pbd.Write((byte)CONTROL.VT);
              sb.Append("MSH");
              sb.Append(m_fieldSeparator);
              sb.Append(m_Encoding[0]);
              sb.Append(m_Encoding[1]);
              sb.Append(m_Encoding[2]);
              sb.Append(m_Encoding[3]);
              sb.Append(m_fieldSeparator);
              sb.Append(returnField(HL7Fields, eHL7MSH.f04_ReceivingApplication) + m_fieldSeparator);
              sb.Append(returnField(HL7Fields, eHL7MSH.f05_ReceivingFacility) + m_fieldSeparator);
              sb.Append(returnField(HL7Fields, eHL7MSH.f02_SendingApplication) + m_fieldSeparator);
              sb.Append(returnField(HL7Fields, eHL7MSH.f03_SendingFacility) + m_fieldSeparator);
              sb.Append(DateTime.Now.ToString("yyyyMMddHHmmss") + m_fieldSeparator);
              sb.Append(m_fieldSeparator);
              sb.Append("ACK" + m_Encoding[0] + "R01" + m_fieldSeparator);
              sb.Append(returnField(HL7Fields, eHL7MSH.f09_ControlID) + m_fieldSeparator);
              sb.Append("P" + m_fieldSeparator + "2.3" + m_fieldSeparator + m_fieldSeparator + m_fieldSeparator + "NE" + m_fieldSeparator);
              pbd.WriteString(sb.ToString());
              pbd.Write((byte)CONTROL.CR);
              sb.Clear();
              sb.Append("MSA" + m_fieldSeparator + "AA" + m_fieldSeparator);
              sb.Append(returnField(HL7Fields, eHL7MSH.f09_ControlID) + m_fieldSeparator + "Message Accepted");
              pbd.WriteString(sb.ToString());
              pbd.Write((byte)CONTROL.CR);
              pbd.Write((byte)CONTROL.FS);
              pbd.Write((byte)CONTROL.CR);
              // Waits half a second while still holding the buffer lock, so incoming data cannot
              // be parsed during that time.
              Thread.Sleep(500);
              WriteDataToConnector(m_ResourceUid, pbd);
            }

            PacketBuffer pb = new PacketBuffer();

            StringStorage.Status = "Processing";
            StringStorage.Serialize(pb);

            var tunnelmsg = new xwmTunnel
            {
              MessageUid = Guid.NewGuid(),
              SendingEntityUidType = kvKey.Module,
              SendingEntityUid = ModuleUid,
              RecipientEntityUidType = kvKey.Module,
              BlobType = kvKey.HL7StringStorage,
              BinaryBlob = pb.GetRangeCopy(0, pb.Length)
            };


            m_log.Debug4("Handling Routed Messages if any");

            // Tunnel devices receive a wire message whose recipient is overwritten for each route.
            // All other routes receive the serialized storage buffer itself.
            foreach (var r in m_Routes)
            {
              var ps = ConfigDb.Instance.ReadParams(r.module_type, r.module_subtype, r.module_name);
              m_log.Debug4("Checking for device_type tunnel on " + r.module_name);
              if (ps.ParamString("device_type", "None") == "Tunnel")
              {
                tunnelmsg.RecipientEntityUid = r.module_uid;
                PostToParent(new xmRoutedWireMessage(ModuleUid, r.module_uid, tunnelmsg));
              }
              else
              {
                PostToParent(new xmRoutedPacketBuffer(ModuleUid, r.module_uid, pb));
              }
            }
            // the WireMessage becomes a new order
            var ordr = new xwmOrder
            {
              SendingEntityUidType = kvKey.Engine,
              SendingEntityUid = ConfigDb.Instance.EngineUid,
              RecipientEntityUidType = kvKey.TDServer,
              RecipientEntityUid = Guid.Empty,
              SourceDeviceUid = ModuleUid,
              BlobType = kvKey.HL7,
              BinaryBlob = PacketEncoding.GetBytes(String.Join("\r", lines))


            };
            // The order carries the segments joined with CR, without the VT and FS framing, and
            // goes to the data server UID from ConfigDb.
            PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, ordr));
          }
          catch (Exception ex)
          {
            m_log.Error("Exception: " + ex.Message + "\nStackTrace" + ex.StackTrace?.ToString());

          }
        }
      }
    }

    /// <summary>
    /// Trims the disk log to message_log_limit, which defaults to 50, before appending, so the log
    /// stays bounded.
    /// </summary>
    private void updateDBSL(HL7LogEntry entry_, String status_)
    {
      m_DBSL.RemoveOldest(m_params.ParamInt("message_log_limit", "50"));

      entry_.Storage.Status = status_;

      m_DBSL.WriteToDiskOnly(entry_);
    }
    /// <summary>
    /// Transport errors are handled here and never forwarded. ResourceClose only marks the link
    /// down, CommunicationsError also reconnects, and other transport error kinds are ignored.
    /// Non-transport errors go to the parent.
    /// </summary>
    void HandleMessage(xmError xm_)
    {
      if (xm_ is xmTransportError)
      {
        xmTransportError xmte = xm_ as xmTransportError;
        m_log.Debug("Transport Error.  Resource GUID: " + xmte.ResourceUid.ToString());

        switch (xmte.TransportError)
        {
          case eTransportError.ResourceClose:
            LinkState = eLinkState.Disconnected;
            break;

          case eTransportError.CommunicationsError:
            LinkState = eLinkState.Disconnected;
            ConnectToResource();
            break;
        }
      }
      else
      {
        PostToParent(xm_);
      }
    }

    /// <summary>
    /// Missing trailing fields yield an empty string rather than an exception. For example, a
    /// header split into 9 pieces has no index 9, so the ACK control ID would be empty.
    /// </summary>
    string returnField(string[] segment, int fieldno)
    {
      if (segment.Length <= fieldno) return string.Empty;

      return segment[fieldno];
    }

    public override void ReceiveMessage(xmIMessage xm_)
    {
      // The dynamic cast makes overload resolution happen at runtime on the message's actual type,
      // so each HandleMessage overload acts as a handler for its message type.
      HandleMessage((dynamic)xm_);
    }

    void HandleMessage(xmRun xm_)
    {
      ConnectToResource();
    }

    void HandleMessage(xmDeviceInfoReq xm_)
    {

      xmDeviceInfoAvailable xm = new xmDeviceInfoAvailable(ModuleUid);
      xm.DevInfo = new DeviceInfo()
      {
        DeviceUid = ModuleUid,
        DeviceType = kvDeviceType.LabPakResultsIn,
        DeviceName = ModuleName,
        DeviceDesc = m_module.description
      };
      PostToParent(xm);
    }

    void HandleMessage(xmRoutedWireMessage xm_)
    {

    }

    #endregion

    #region Constructors
    public QuaritoLabPakResultsIn(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
    {
      // Each module keeps its own message log file, named after the module, in the database
      // directory.
      m_DBSL = new DiskBackedSyncList<HL7LogEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-Log.db"));
    }
    #endregion

    #region Overrides
    protected override void InitializeTranslator()
    {
      m_Tunnel = Guid.Empty;
      // Loads the destination modules that HandleMessage iterates for every accepted ORU.
      m_Routes = ConfigDb.Instance.GetDestinationRoutesFor(ModuleName);
      m_log.Debug4("Found " + m_Routes.Count + " Routes");
      foreach (var r in m_Routes)
      {
        m_log.Debug4(r.module_name);
      }
    }

    protected override void DestroyTranslator()
    {
      try
      {
        LinkState = eLinkState.Disconnecting;
      }
      finally
      {
        LinkState = eLinkState.Disconnected;
      }
    }
    #endregion

    #region HL7  definitions
    /// <summary>
    /// Field indices into the separator-split MSH array described above, not HL7 field numbers
    /// counted from the separator.
    /// </summary>
    public class eHL7MSH
    {
      public const Int32 f01_Encoding = 1;
      public const Int32 f02_SendingApplication = 2;
      public const Int32 f03_SendingFacility = 3;
      public const Int32 f04_ReceivingApplication = 4;
      public const Int32 f05_ReceivingFacility = 5;
      public const Int32 f06_MessageTimeStamp = 6;
      public const Int32 f08_MessageType = 8;
      public const Int32 f09_ControlID = 9;
      public const Int32 f10_ProcessingID = 10;
      public const Int32 f11_Version = 11;
      public const Int32 f14_AcceptACK = 14;
      public const Int32 f15_ApplicationACK = 15;
    }

    public class eHL7PID
    { public const Int32 f08_sex = 8; }

    public class eHL7IN1
    { public const Int32 f17_Relationship = 17; }

    public class eHL7GT1
    {
      public const Int32 f09_sex = 9;
      public const Int32 f11_Relationship = 11;
    }
    #endregion
  }

}
