/*
 * Translates between server messages and an ASTM instrument link. Routed xwmOrder messages are
 * deserialized into a disk-backed routed buffer and, depending on download_type, into an in-memory
 * device queue. A background thread wakes every send_period milliseconds and, while the link is
 * connected and nothing is in flight, formats the head of the device queue and hands it to the
 * ASTM implementation. The ASTM callbacks then clear the in-flight slot vmMsg, remove the entry
 * and report status. Received messages are either queries, answered from the routed buffer, or
 * results, which are normalized, audited and posted to the data server and every configured route.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using prineTia.Framework;

namespace prineTia.Translator.Pictus
{
    public class QuaritoPictus : xTranslatorBase, IAstm1381Callback
    {

        #region ASTM Interface

       /// <summary>
       /// Runs when the ASTM layer reports the in-flight message delivered. Clearing vmMsg at the
       /// end is what lets ToDeviceQueProc send the next queue entry.
       /// </summary>
       void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
       {
          try
          {
             if (vmMsg.Value != null)
             {
                m_DeviceMsgQue.Remove(vmMsg.Value);

                // Only server orders carry a real MessageUid; generated empty query replies use
                // Guid.Empty, so they get no status and have no routed-buffer entry to remove.
                if (vmMsg.Value.MessageUid != Guid.Empty)
                {
                   SendStatusMessage(vmMsg.Value.MessageUid,
                      kvStatusCode.SC_OK, "Download Successful");
                   // Removing the order from the persisted buffer stops InitializeTranslator from
                   // requeuing it on restart and stops later queries from offering it again.
                   m_RoutedMsgBuffer.Remove(vmMsg.Value);
                }
                vmMsg.Value = null;
             }
          } catch (Exception exp)
          {
             m_log.Error("Exception: " + exp.StackTrace);
          }
       }
       

       /// <summary>
       /// On a rejected message the entry leaves the device queue so the thread does not resend it
       /// at once, but it stays in m_RoutedMsgBuffer, so a later query or restart can deliver it
       /// again.
       /// </summary>
       void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
       {
          try
          {
             if (vmMsg.Value != null)
             {
                if (vmMsg.Value.MessageUid != Guid.Empty)
                {
                   SendStatusMessage(vmMsg.Value.MessageUid,
                      kvStatusCode.SC_FAIL, "Instrument Nak'ed message");
                }
                m_DeviceMsgQue.Remove(vmMsg.Value);
                vmMsg.Value = null;
             }
          } catch (Exception exp)
          {
             m_log.Error("Exception: " + exp.StackTrace);
          }
       }

       /// <summary>
       /// Handles a complete message from the instrument. A message with a query is answered by
       /// queuing orders for the device; otherwise its results are normalized to engine codes and
       /// forwarded.
       /// </summary>
       void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
       {
          try
          {
             PacketBuffer pb = new PacketBuffer();
             // The storage is serialized here only to log its text.
             pb = storage_.Serialize(pb);

             m_log.Debug1("Astm Message Received: " + Environment.NewLine + pb.GetRangeCopyAsString(0, pb.Length));

             // Only the first query record is answered; any others are ignored.
             xAstmQuery query = storage_.Header.Queries.FirstOrDefault();
             bool bfound = false;

             if (query != null)
             {
                // A specific query to return a list of requested samples

                m_log.Debug("Processing Instrument Query: " + query.f03_StartingRangeId.c02_SpecimenId);

                // The comparison upper-cases the specimen id, so "all" or "All" also requests
                // every pending order.
                if (query.f03_StartingRangeId.c02_SpecimenId.ToUpper() == "ALL")
                {
                   // all pending orders

                   List<xAstmQueueEntry> lstorders = xAstmUtil.makeQueueList(m_RoutedMsgBuffer);

                   // bfound becomes true only if the list has at least one order.
                   foreach (xAstmQueueEntry order in lstorders)
                   {
                      m_DeviceMsgQue.Add(order);
                      bfound = true;
                   }

                } else
                {
                   // Find one specific order

                   xAstmQueueEntry order = xAstmUtil.makeQueue(query.f03_StartingRangeId.c02_SpecimenId, 
                                                               m_RoutedMsgBuffer);

                   // A null result means no stored order matched the requested specimen id, which
                   // leaves bfound false.
                   if (order != null)
                   {
                      m_DeviceMsgQue.Add(order);
                      bfound = true;
                   }

                }


                // When nothing matched, the instrument still gets a reply: a storage whose
                // terminator carries code I, which ASTM uses for "no information available from
                // last query".
                if (!bfound)
                {
                   // Write an empty order request
                   xAstmStorage wrk_store = new xAstmStorage() ;
                   wrk_store.Terminator.f03_TerminationCode = "I" ;

                   xAstmQueueEntry entry = new xAstmQueueEntry();
                   // Guid.Empty marks the reply as generated locally, so the sent and fail
                   // callbacks report no status for it.
                   entry.MessageUid = Guid.Empty ;
                   // Tagging it as an xwmOrder routes it through the clone-and-format path in
                   // ProcessDeviceQue.
                   entry.ContainerXwmType = typeof(xwmOrder).AssemblyQualifiedName;
                   entry.Storage = wrk_store;
                   m_DeviceMsgQue.Add(entry);
                }
                
             } else
             {
                // Add data to processing queue


                foreach (xAstmPatient patient in storage_.Header.Patients)
                {

                   // zero out the physician info
                   patient.f14_Physicians[0].c01_ID = string.Empty;

                   // Each order is rewritten in place into engine codes before storage_ is
                   // serialized below.
                   foreach (xAstmOrder order in patient.Orders)
                   {

                      // Action Codes "A" = Appened  "C" = Correct "N" = New
                      if ((order.f12_ActionCode != "A") &&
                         (order.f12_ActionCode != "C") &&
                         (order.f12_ActionCode != "N"))
                      {
                         // Any action code other than A, C or N, including an empty one, is forced
                         // to N.
                         order.f12_ActionCode = "N";
                      }

                      // Maps the instrument's numeric specimen codes back to engine codes, the
                      // inverse of the mapping in ProcessDeviceQue. For example "2" becomes "PLA".
                      // Any other value, including Other ("5"), becomes empty.
                      string specType  = string.Empty ;
                      // Specimen Type
                      switch (order.f16_SpecimenDescriptor.c01_SpecimenType)
                      {
                         case PictusSpecimenType.Serum: specType = "SRM" ; break ;
                         case PictusSpecimenType.Plasma: specType = "PLA"; break;
                         case PictusSpecimenType.Urine: specType = "URN"; break;
                         case PictusSpecimenType.CSF: specType = "CSF"; break ;
                     }

                      order.f16_SpecimenDescriptor.c01_SpecimenType = specType;

                      foreach ( xAstmResult result in order.Results )
                      {
                         // Placeholder texts are removed so the server receives no value rather
                         // than the placeholder as a value.
                         if (result.f04_ResulValues.Count > 0)
                         {
                            string resval = result.f04_ResulValues[0] ;
                            if ((resval == "N/A") ||  (resval == "Cancelled") || (resval == "No Value"))
                            {
                               result.f04_ResulValues.Clear();
                            }
                         }

                         // flag abnormal
                         string resflag = string.Empty ;
                         // Only flags N and A pass through; every other flag becomes empty.
                         switch (result.f07_ResultAbnormal[0])
                         {
                            case "N": resflag = "N" ; break ;
                            case "A": resflag = "A"; break;
                         }

                         result.f07_ResultAbnormal[0] = resflag;

                         // result status
                         string resstatus = string.Empty; ;
                         // Only statuses P, F and X pass through; every other status becomes
                         // empty.
                         switch (result.f09_ResultStatus)
                         {
                            case "P": resstatus = "P"; break;
                            case "F": resstatus = "F"; break;
                            case "X" : resstatus = "X"; break ;
                         }
                         result.f09_ResultStatus = resstatus;
                      }
                   }
                }

                // A separate buffer holds the normalized storage as the results blob.
                PacketBuffer pbResults = new PacketBuffer();

                // Post the message to the server
                xwmResults results = new xwmResults();
                results.MessageUid = Guid.NewGuid();
                results.SendingEntityUidType = kvKey.HOST_ID;
                results.SendingEntityUid = ConfigDb.Instance.EngineUid;
                // Recipient Guid.Empty with BROADCAST_ID addresses no single entity.
                results.RecipientEntityUidType = kvKey.BROADCAST_ID;
                results.RecipientEntityUid = Guid.Empty;
                results.SourceDeviceUid = ModuleUid;

                results.BlobType = kvKey.BT_ASTM;
                // pbResults.Length is read after Serialize has filled pbResults, because C#
                // evaluates the call's receiver before its arguments.
                results.BinaryBlob = storage_.Serialize(pbResults).GetRangeCopy(0, pbResults.Length);

                // add a results record to the results que

                AuditQueEntry entry = new AuditQueEntry() { MessageUid = Guid.NewGuid(), 
                                                  Timestamp = DateTime.Now, 
                                                  Status = kvStatusCode.SC_EXPORTING, 
                                                  ContainerXwmType = results.GetType().AssemblyQualifiedName, 
                                                  MedicalRecordNo = storage_.Header.Patients[0].f03_PracticeId ,
                                                  SampleId = storage_.Header.Patients[0].Orders[0].f03_SpecimenIds[0] };

                // The audit entry keeps the normalized storage_ object itself. Its record number
                // and sample id above come from the first patient and that patient's first order.
                entry.StorageType = AuditQueEntry.TypeStorage.ASTM;
                entry.StorageAstm = storage_;

                // Trimming with m_AuditMax (audit_limit) before each add keeps the disk-backed
                // audit list from growing without limit.
                m_PictusResults.RemoveOldest(m_AuditMax);
                m_PictusResults.Add(entry);

                // The same results object goes first to the data server and then once to each
                // route loaded in InitializeTranslator.
                PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, results));
                foreach ( xModule mod_ in m_Routes)
                {
                   PostToParent(new xmRoutedWireMessage(ModuleUid, mod_.module_uid, results));
                }
             }

          } catch (Exception exp)
          {
             m_log.Error("Exception: " + exp.StackTrace);
          }
       }

       /// <summary>
       /// Supplies the translator's logger so ASTM link messages appear in the module log.
       /// </summary>
       ILogger IAstm1381Callback.ProvideLogger()
       {
          return m_log;
       }

       string IAstm1381Callback.ProvideModuleName()
       {
          return ModuleName;
       }

       /// <summary>
       /// Control characters go to whatever resource is stored in m_ResourceUid, which is
       /// Guid.Empty after the resource closes.
       /// </summary>
       void IAstm1381Callback.SendToDevice(eAstmControlChar val_)
       {
          WriteDataToConnector(m_ResourceUid, val_);
       }

       /// <summary>
       /// Each frame is written with the frame uid chosen by the ASTM layer.
       /// </summary>
       void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_)
       {
          WriteDataToConnector(m_ResourceUid, frameUid_, pb_);
       }
       #endregion // ASTM Interface 


       #region Helper functions

       /// <summary>
       /// The ASTM link state machine. Incoming bytes are fed into it, and it calls back into this
       /// class through IAstm1381Callback.
       /// </summary>
       xAstm1381Impl m_AstmImpl = new xAstm1381Impl();

       /// <summary>
       /// Default audit limit; InitializeTranslator replaces it with the audit_limit parameter.
       /// </summary>
       int m_AuditMax = 500;

       // Store the message being pushed to the device.
       DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer ;
       /// <summary>
       /// In-memory queue of entries waiting to be sent. The sent and fail callbacks and the
       /// exception path in ProcessDeviceQue remove entries; InitializeTranslator rebuilds it from
       /// the routed buffer.
       /// </summary>
       SyncList<xAstmQueueEntry> m_DeviceMsgQue = new SyncList<xAstmQueueEntry>() ;
       /// <summary>
       /// The single in-flight slot shared by the sender thread and the ASTM callbacks; while it is
       /// non-null no further entry is sent.
       /// </summary>
       VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();

       /// <summary>
       /// Disk-backed audit trail of result messages forwarded to the server.
       /// </summary>
       DiskBackedSyncList<AuditQueEntry> m_PictusResults;

       /// <summary>
       /// The open is asynchronous: the connector answers later with xmResourceOpen or a transport
       /// error.
       /// </summary>
       private void ConnectToResource()
       {
          LinkState = eLinkState.LINK_CONNECTING;
          // open a resource

          m_Connector.Post(new xmOpenResource(ModuleUid));
       }

       /// <summary>
       /// Stores the resource uid used by SendToDevice and moves the ASTM link into waiting for the
       /// instrument.
       /// </summary>
       private void HandleMessage(xmResourceOpen xm_)
       {
          m_log.Debug4("Connected");
          m_ResourceUid = xm_.ResourceUid;

          LinkState = eLinkState.LINK_CONNECTED;
          m_AstmImpl.AstmLinkState = eAstmLinkState.ALS_AWAITING_INST;

       }

       /// <summary>
       /// Only the link state changes here; vmMsg and both queues are kept for the next connection.
       /// </summary>
       private void HandleMessage(xmResourceClosed xm_)
       {
          m_log.Debug4("Disconnected");
          m_ResourceUid = Guid.Empty;

          LinkState = eLinkState.LINK_CLOSED;

       }

       /// <summary>
       /// Raw bytes go to the state machine, which raises the callbacks above once a message is
       /// complete or fails.
       /// </summary>
       private void HandleMessage(xmDataAvailable xm_)
       {
          // Insert the data into the ASTM state machine

          m_AstmImpl.HandleNewData(xm_.Data);

       }

       /// <summary>
       /// Transport errors are handled locally; every other xmError is passed up to the parent.
       /// </summary>
       private void HandleMessage(xmError xm_)
       {

          try
          {
             if (xm_ is xmTransportError)
             {
                xmTransportError err = xm_ as xmTransportError;

                switch (err.TransportError)
                {
                   // After a physical removal the in-flight message is reported failed and vmMsg
                   // is cleared, but the entry stays at the head of the device queue, so the
                   // thread sends it again once the link is connected.
                   case eTransportError.PHYSICALLY_REMOVED:
                      {
                         LinkState = eLinkState.LINK_CLOSED;

                         m_AstmImpl.AstmLinkState = eAstmLinkState.ALS_RESET;
                         if (vmMsg.Value != null)
                         {
                            SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.SC_FAIL,
                               "Access II disconnected preventing an upload or order " + err.Message + " prineTia will attempt to reconnect and send this message");
                         }

                         vmMsg.Value = null;

                      } break;
                   // A busy resource resets the ASTM link and immediately asks for the resource
                   // again.
                   case eTransportError.RESOURCE_BUSY:
                      {
                         LinkState = eLinkState.LINK_CLOSED;
                         m_AstmImpl.AstmLinkState = eAstmLinkState.ALS_RESET;

                         ConnectToResource();

                      } break;
                      // Don't do anything if the device is already closed.
                }
             } else
             {
                // Send the error message to upper layers.
                PostToParent(xm_);
             }
          } catch (Exception exp)
          {
             m_log.Error("Exception: " + exp.StackTrace);
          }
       }

       /// <summary>
       /// The dynamic cast makes the HandleMessage overload be chosen from the message's runtime
       /// type; for example, an xmTransportError reaches HandleMessage(xmError).
       /// </summary>
       public override void ReceiveMessage(xmIMessage xm_)
       {
          HandleMessage((dynamic)xm_);
       }

       /// <summary>
       /// xmRun starts the connection; sending begins only once xmResourceOpen sets the link
       /// connected.
       /// </summary>
       private void HandleMessage(xmRun xm_)
       {
          ConnectToResource();
       }

       /// <summary>
       /// Replies to the parent with this module's identity as an analytic device.
       /// </summary>
       private void HandleMessage(xmDeviceInfoReq xm_)
       {
          xmDeviceInfoAvailable devInf = new xmDeviceInfoAvailable(ModuleUid);

          // load up the device information.

          devInf.DevInfo = new DeviceInfo()
          {

             DeviceUid = ModuleUid,
             DeviceType = kvDeviceType.DT_ANNALYTIC,
             DeviceName = ModuleName,
             DeviceDesc = m_module.description

          };

          PostToParent(devInf);

       }
       /// <summary>
       /// Accepts orders routed from the server; messages of any other type are ignored.
       /// </summary>
       private void HandleMessage(xmRoutedWireMessage xm_)
       {

          // A order from prineTia Server.

          try
          {
             if (xm_.xwmMessage is xwmOrder)
             {
                xwmOrder order = xm_.xwmMessage as xwmOrder;
                // The order's binary blob holds a serialized ASTM message.
                PacketBuffer pb = new PacketBuffer(order.BinaryBlob, false);

                xAstmStorage astm_dev = new xAstmStorage();

                // A blob that fails to deserialize is logged and dropped, with no status sent
                // back.
                if (!astm_dev.Deserialize(pb, true))
                {
                   m_log.Error("Unable to deserilize ASTM from " + order.GetType() + ", " + order.MessageUid);
                   return;
                }

                xAstmQueueEntry item = new xAstmQueueEntry()
                {

                   ContainerXwmType = order.GetType().AssemblyQualifiedName,
                   MessageUid = order.MessageUid,
                   Storage = astm_dev
                };

                // QueryBased only stores the order until the instrument asks for it. Auto and
                // Manual also queue it for sending. UploadOnly, or any value not listed, stores
                // nothing.
                switch (m_params["download_type"])
                {
                   case "QueryBased":
                      {
                         // Add the Work to the routed message queue and the direct message is posted from OnQuery
                         m_RoutedMsgBuffer.Add(item);
                         break;
                      }
                   case "Auto":                   
                      {
                         // Add the work to both the routed queue and device queue.

                         m_RoutedMsgBuffer.Add(item);
                         m_DeviceMsgQue.Add(item);
                         break;
                      }
                   case "Manual":
                      {
                         // Add to both queues
                         m_RoutedMsgBuffer.Add(item);
                         m_DeviceMsgQue.Add(item);
                         break;
                      }
                   case "UploadOnly":
                      {
                         m_log.Debug("Order received for an Upload Only Instrument");
                      }
                      break;

                }
             }
          } catch (Exception exp)
          {
             m_log.Error("Exception: " + exp.StackTrace);
          }
       }

       /// <summary>
       /// Sends the head of the device queue; it is called only when the link is connected and
       /// vmMsg is null. The entry is peeked, not removed, so it stays queued until a callback
       /// removes it.
       /// </summary>
       private void ProcessDeviceQue()
       {

          try
          {
             // If there's something in the que, 
             xAstmQueueEntry entry = m_DeviceMsgQue.Peek();
             if (entry == null)
                return;

             // Setting vmMsg before sending blocks further sends and tells the callbacks which
             // entry to remove.
             vmMsg.Value = entry;

             // Format a copy so the stored order keeps its engine values.
             xAstmStorage storage = entry.Storage;
             // Only order entries are reformatted; any other entry type is sent exactly as stored.
             if (entry.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName)
             {
                storage = entry.Storage.Clone();

                foreach (xAstmPatient patient in storage.Header.Patients)
                {
                   // Clear out the physician
                   patient.f14_Physicians.Clear();
                   patient.FormatDateTime_f08 = "yyyyMMdd";
                   patient.f36x_PatientType = string.Empty;
                   patient.f04_LabId = string.Empty;

                   foreach (xAstmOrder order in patient.Orders)
                   {
                      // Convert the engine specimen type to a pictus id.

                      string converted = string.Empty;
                      // Engine specimen codes become instrument codes, the inverse of the mapping
                      // used for results. For example "URN" becomes "3"; an unknown code becomes
                      // empty.
                      switch (order.f16_SpecimenDescriptor.c01_SpecimenType)
                      {
                         case "SRM": converted = "1"; break;
                         case "PLA": converted = "2"; break;
                         case "URN": converted = "3"; break;
                         case "CSF": converted = "4"; break;
                      }

                      // The requested timestamp is also sent as the collection timestamp.
                      order.f08_SpecimenCollectionTimestamp = order.f07_RequestedOrderedTimestamp;
                      order.f16_SpecimenDescriptor.c01_SpecimenType = converted;

                      // Every order sent to the instrument uses action code A.
                      order.f12_ActionCode = "A";

                      // clear out the record type
                      order.f26_RecordType = string.Empty;
                   }

                   // With carter_clinic set, the record number moves into Location and the
                   // practice id is replaced by the first order's first specimen id. For example,
                   // practice id M1 with specimen S1 is sent as Location M1 and practice id S1.
                   if (m_params.ParamBool("carter_clinic", "false"))
                   {
                      // use location instead of the medical record number
                      patient.f26_Location = patient.f03_PracticeId;
                      patient.f03_PracticeId = patient.Orders[0].f03_SpecimenIds[0];
                   }
                   // The terminator is set inside the patient loop, so a storage with no patients
                   // keeps its stored code, such as I.
                   storage.Terminator.f03_TerminationCode = "N";
                }
             }

             PacketBuffer pb = new PacketBuffer();
             pb = storage.Serialize(pb);

             m_log.Debug2("Sent to Pictus:\n" + pb.GetRangeCopyAsString(0, pb.Length));

             // Completion is reported later through OnAstmMessageSent or OnAstmMessageFail.
             m_AstmImpl.QueMessageToDevice(storage);

          } catch (Exception exp)
          {
             {
                m_log.Error("Exception: " + exp.StackTrace);
                // On a formatting or send error the entry is dropped from the device queue so it
                // cannot block the head forever; it remains in the routed buffer.
                if (vmMsg.Value != null)
                {
                   m_DeviceMsgQue.Remove(vmMsg.Value);
                   vmMsg.Value = null;
                }
             }
          }

       }

       /// <summary>
       /// Sender loop for the thread started in InitializeTranslator. WaitOne returns true when the
       /// exit event is signalled, which ends the loop; otherwise it times out after send_period
       /// milliseconds (500 by default) and checks the queue. Because of the vmMsg check, at most
       /// one message is in flight at a time.
       /// </summary>
       private void ToDeviceQueProc(ManualResetEvent exitEvent_)
       {
          while (true)
          {
             // send all the data to the connector
             if (exitEvent_.WaitOne(m_params.ParamInt("send_period", "500")))
                break;

             if (LinkState == eLinkState.LINK_CONNECTED)
             {

                if (!m_DeviceMsgQue.isEmpty)
                {
                   if (vmMsg.Value == null)
                      ProcessDeviceQue();
                }

             }
          }
       }

       /// <summary>
       /// Guid.Empty means no resource is open.
       /// </summary>
       Guid m_ResourceUid = Guid.Empty;

       #endregion

       #region Module Life Cycle


       /// <summary>
       /// The queue and audit files are named after the module in the database directory. They are
       /// created here but not read until InitializeTranslator.
       /// </summary>
       public QuaritoPictus(xModule module_, xParamDictionary params_, IPluginActivator activator_) :
          base(module_, params_, activator_)
       {
          m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db"));
          m_PictusResults = new DiskBackedSyncList<AuditQueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-audit.db"));
       }

       ThreadProcImpl m_ThreadToDevice;
       /// <summary>
       /// Modules that receive a copy of every results message, in addition to the data server.
       /// </summary>
       List<xModule> m_Routes;

       /// <summary>
       /// The order of steps matters: both disk lists are loaded first, then the ASTM layer gets
       /// this object as its callback, the device queue is rebuilt, routes are loaded, and the
       /// sender thread starts last so it never sees a half-built state.
       /// </summary>
       protected override void InitializeTranslator()
       {
          // Start the ASTM incoming message processing
          m_RoutedMsgBuffer.ReadFromDisk();
          m_PictusResults.ReadFromDisk();

          m_AstmImpl.Initialize(this);

          m_AuditMax = m_params.ParamInt("audit_limit", "500");
          // read the message queue and populate the device queue
          if (m_params["download_type"] != "QueryBased")
          {
             // Only stored orders are queued again; in QueryBased mode they wait for an instrument
             // query instead.
             List<xAstmQueueEntry> entries = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName);
             foreach (xAstmQueueEntry entry in entries)
             {
                m_DeviceMsgQue.Add(entry);
             }
          }

          m_Routes = ConfigDb.Instance.GetDestinationRoutesFor(ModuleName);

          m_log.Debug4("Found " + m_Routes.Count + " Routes");
          foreach ( xModule mod_ in m_Routes)
          {
             m_log.Debug4(mod_.module_name);
          }


          vmMsg.Value = null;
          // The thread stops when ThreadProcImpl signals the exit event that ToDeviceQueProc waits
          // on.
          m_ThreadToDevice = ThreadProcImpl.CreateThread("PictueOut-" + ModuleName, ToDeviceQueProc);

       }

       /// <summary>
       /// LINK_DESTROYED stops the sender loop from sending. The thread is stopped and waited for
       /// with no timeout before the ASTM layer is destroyed, and the finally block leaves the link
       /// closed even if any of these steps throws.
       /// </summary>
       protected override void DestroyTranslator()
       {
          
          try
          {
             LinkState = eLinkState.LINK_DESTROYED;
             if (m_ThreadToDevice != null)
             {
                m_ThreadToDevice.Stop();
                m_ThreadToDevice.WaitForExit(-1);
             }
             m_AstmImpl.Destroy();
          } finally
          {
             LinkState = eLinkState.LINK_CLOSED;
          }
       }


       #endregion
    }


}
