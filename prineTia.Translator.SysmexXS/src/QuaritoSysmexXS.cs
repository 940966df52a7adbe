/*
 * Connects an ASTM 1381 instrument link to a data server in both directions. Order wire messages
 * from the server are deserialized, reshaped for the instrument and kept in a disk-backed buffer,
 * in a memory device queue, or in both, depending on the "download_type" parameter. A worker
 * thread wakes every second and hands the head of the device queue to the ASTM engine. vmMsg holds
 * that in-flight entry until the engine's sent or fail callback clears it, so only one message is
 * outstanding at a time. Instrument messages arrive through OnAstmMessageReceived: query records
 * are answered from the buffer or with a placeholder order, and result records are rewritten and
 * posted back to the data server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using prineTia.Framework;

namespace prineTia.Translator.SysmexXS
{
    /// <summary>
    /// This is the third party module that manages ASTM based devices.
    /// </summary>
    public class QuaritoSysmexXS : xTranslatorBase, IAstm1381Callback
    {
        //
        // ASTM related fields
        //
        DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer = null;
        /// <summary>
        /// Protocol engine for the link. It is bound to this object by Initialize(this) in
        /// InitializeTranslator and calls back through the IAstm1381Callback members.
        /// </summary>
        private xAstm1381Impl m_AstmImpl = new xAstm1381Impl();

        /// <summary>
        /// Entries waiting to go to the instrument. ProcessDeviceQue only peeks at the head.
        /// Removal happens in the sent or fail callbacks, so an entry stays at the head until the
        /// engine reports an outcome.
        /// </summary>
        SyncList<xAstmQueueEntry> m_DeviceMsgQue = new SyncList<xAstmQueueEntry>();

        //
        //  Comm Link attributes
        //
        Guid m_ResourceUid = Guid.Empty;

        //
        // Thread-related
        //
        ThreadProcImpl m_ThreadToDevice = null;

        /// <summary>
        /// The entry currently handed to the engine. While it is non-null, ToDeviceQueProc will not
        /// dispatch another. Both outcome callbacks reset it to null.
        /// </summary>
        VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();


        /// <summary>
        /// On success the in-flight entry leaves the device queue. Entries with a real MessageUid
        /// also get a success status and are removed from the disk-backed buffer. Placeholders
        /// built for unmatched queries carry Guid.Empty and skip both steps.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
        {
            try
            {
                if (vmMsg.Value != null)
                {
                    m_DeviceMsgQue.Remove(vmMsg.Value);

                    if (vmMsg.Value.MessageUid != Guid.Empty)
                    {
                        this.SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.Completed_Successfully, "Download Successful");
                        m_RoutedMsgBuffer.Remove(vmMsg.Value);
                    }

                    vmMsg.Value = null;
                }
            }
            catch (Exception ex)
            {
                // Only the stack trace is logged, not the exception message.
                m_log.Error(ex.StackTrace);
            }
        }

        /// <summary>
        /// On failure a non-empty MessageUid gets an unsuccessful status. Unlike the success path,
        /// the entry is not removed from m_RoutedMsgBuffer, so it stays persisted on disk. It does
        /// leave the device queue, so the worker will not resend it on its own.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
        {
            try
            {
                if (vmMsg.Value != null)
                {
                    if (vmMsg.Value.MessageUid != Guid.Empty)
                    {
                        this.SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.Completed_Unsuccessfully, "Instrument Nak'ed message");
                    }

                    m_DeviceMsgQue.Remove(vmMsg.Value);
                    vmMsg.Value = null;
                }
            }
            catch (Exception ex)
            {
                m_log.Error(ex.StackTrace);
            }
        }

        /// <summary>
        /// The presence of a query record picks the path. With one, the instrument is asking for
        /// orders. Without one, the message is treated as results to forward to the data server.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
        {
            // Set once a buffered order was found for the query, which decides whether a
            // placeholder order must be built.
            bool b_LocalRequest = false;

            // Only the first query record is considered; any others are ignored.
            var o_Query = storage_.Header.Queries.FirstOrDefault();
            if (o_Query != null)
            {
                try
                {
                    //
                    // User has initiated the Query message locally on the sample edit page
                    //
                    if ((o_Query.f03_StartingRangeId.ExtraComps.Count > 0) && o_Query.f03_StartingRangeId.ExtraComps[0] != string.Empty)
                    {
                        // The lookup key is the query's first extra component, trimmed. A null
                        // result means no buffered order matches. Index 1 of the extra components
                        // is read both here and in the placeholder branch, so the query must carry
                        // at least two of them.
                        xAstmQueueEntry o_Entry = xAstmUtil.makeQueue(o_Query.f03_StartingRangeId.ExtraComps[0].Trim(), m_RoutedMsgBuffer);

                        if (o_Entry != null)
                        {
                            // Appends the query's second extra component to the matched order's
                            // specimen ids, assuming the entry has at least one patient with at
                            // least one order.
                            o_Entry.Storage.Header.Patients[0].Orders[0].f03_SpecimenIds.Add(o_Query.f03_StartingRangeId.ExtraComps[1]);

                            m_DeviceMsgQue.Add(o_Entry);
                            b_LocalRequest = true;
                        }

                        // With no buffered match, a minimal order is built so the instrument still
                        // gets a reply to its query.
                        if (!b_LocalRequest)
                        {
                            //
                            // Non existant sample, create a session record
                            //
                            xAstmStorage o_Session = new xAstmStorage();
                            xAstmPatient o_Header = new xAstmPatient(o_Session);

                            o_Session.Header.f13_Version = "E1394-97";      // Sets version and building flag

                            o_Session.Header.Patients.Add(o_Header);
                            o_Header.f02_SequenceNr = 1;

                            xAstmOrder o_Order = new xAstmOrder(o_Session);

                            o_Order.f02_SequenceNr = 1;
                            // The four specimen id components are copied from the query in order:
                            // patient id, specimen id, then both extra components.
                            o_Order.f03_SpecimenIds.Add(o_Query.f03_StartingRangeId.c01_PatientId);
                            o_Order.f03_SpecimenIds.Add(o_Query.f03_StartingRangeId.c02_SpecimenId);
                            o_Order.f03_SpecimenIds.Add(o_Query.f03_StartingRangeId.ExtraComps[0]);
                            o_Order.f03_SpecimenIds.Add(o_Query.f03_StartingRangeId.ExtraComps[1]);
                            // Record type "Y" marks this placeholder, whereas orders downloaded
                            // from the server get "Q" in HandleMessage(xmRoutedWireMessage).
                            o_Order.f26_RecordType = "Y";

                            o_Header.Orders.Add(o_Order);

                            //
                            // Post message to the translator
                            //
                            xAstmQueueEntry o_NewEntry = new xAstmQueueEntry();
                            
                            // Guid.Empty means there is no server message behind this entry. The
                            // outcome callbacks therefore neither report a status nor touch the
                            // disk buffer for it.
                            o_NewEntry.MessageUid = Guid.Empty;
                            // Tagging the entry as an order makes ProcessDeviceQue apply the same
                            // outbound formatting as for server orders.
                            o_NewEntry.ContainerXwmType = typeof(xwmOrder).AssemblyQualifiedName;
                            o_NewEntry.Storage = o_Session;

                            // The placeholder goes only to the memory queue, never to
                            // m_RoutedMsgBuffer, so it is not persisted.
                            m_DeviceMsgQue.Add(o_NewEntry);                                                        
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure while answering a query is logged and swallowed, and nothing is
                    // queued for that query.
                    m_log.Error("Exception: " + ex.Message);
                    m_log.Error(ex.StackTrace);
                }
            }
            //
            // We have received orders, let's create a results message for QUARITO
            //
            else
            {
                this.Log.Debug("ASTM CallBack");

                // The processing ID and timestamp sent by the instrument are overwritten before
                // forwarding.
                storage_.Header.f12_ProcessingID = "P";
                storage_.Header.f14_Timestamp = DateTime.Now;

                try
                {
                    // Each patient's orders are collected into a new list and only swapped into
                    // o_Patient.Orders after the inner loop, so that collection is not changed
                    // while it is being enumerated.
                    foreach (xAstmPatient o_Patient in storage_.Header.Patients)
                    {
                        List<xAstmOrder> orders = new List<xAstmOrder>();

                        // COPY f05_SSN field to f03_PracticeId
                        o_Patient.f03_PracticeId = o_Patient.f05_SSN;

                        // Action code "Q" marks a QC sample, whose id is parsed into level and
                        // lot. Any other code is handled as a patient sample.
                        foreach (xAstmOrder o_LisOrder in o_Patient.Orders)
                        {
                            // Get Spec ID from INSTRUMENT SPEC. ID field
                            if (o_LisOrder.f12_ActionCode == "Q")
                            {
                                // A missing third instrument component aborts the whole message.
                                // Patients already rewritten stay modified, and nothing is posted.
                                if (o_LisOrder.f04_InstumentSpecimenIds.Count < 3)
                                {
                                    m_log.Error("No QC ID Received");
                                    return;
                                }

                                // Example: a trimmed id "QC1H987" gives str_LabId "H" (the fourth
                                // character) and str_Rest "987".
                                string str_Tmp = o_LisOrder.f04_InstumentSpecimenIds[2].Trim();
                                
                                // Requiring at least five characters guarantees both the level
                                // character and at least one character of the lot.
                                if (str_Tmp.Length < 5)
                                {
                                    m_log.Error("Invlid QC ID Received: " + str_Tmp);
                                    return;
                                }

                                string str_LabId = str_Tmp.Substring(3,1); // L,N,H
                                string str_Rest = str_Tmp.Substring(4, str_Tmp.Length - 4);

                                // Default set to Normal
                                o_Patient.f36x_PatientType = "11";

                                // Letters other than L, N or H keep the default "11", yet they are
                                // still used to build f04_LabId.
                                switch (str_LabId)
                                {
                                    case "L":
                                        o_Patient.f36x_PatientType = "10";
                                        break;
                                    case "N":
                                        o_Patient.f36x_PatientType = "11";
                                        break;
                                    case "H":
                                        o_Patient.f36x_PatientType = "12";
                                        break;
                                }

                                // This is the id without its first three characters, e.g. "H987"
                                // for the example above.
                                o_Patient.f04_LabId = str_LabId + str_Rest;

                                // Padd 'str_Rest' (the Lot Number) with blanks to 9 places
                                if (str_Rest.Length < 9)
                                {
                                    // Padding keeps the later Substring(0, 9) from throwing on
                                    // short lots. Longer lots are cut to nine characters, and Trim
                                    // then strips the padding. Example: "987" pads to nine
                                    // characters and trims back to "987".
                                    str_Rest = str_Rest.PadRight(9, ' ');
                                }

                                // Format: 0828080203QC8
                                string str_Tmp1 = DateTime.Now.ToString("MMddHHmmss") + str_Rest.Substring(0, 9).Trim();

                                // The new specimen id is ten timestamp digits followed by the lot,
                                // so lot "987" yields a 13-character id.
                                o_LisOrder.f03_SpecimenIds.Clear();
                                o_LisOrder.f03_SpecimenIds.Add(str_Tmp1);
                                // The instrument ids are cleared once consumed, so only the
                                // rebuilt specimen id is forwarded.
                                o_LisOrder.f04_InstumentSpecimenIds.Clear();
                            }
                            else
                            {
                                // For a patient sample, the third instrument component becomes the
                                // sole specimen id. Because the list is cleared before the count
                                // check, an aborted message leaves it empty.
                                o_LisOrder.f03_SpecimenIds.Clear();

                                if (o_LisOrder.f04_InstumentSpecimenIds.Count < 3)
                                {
                                    m_log.Error("No Sample ID Received");
                                    return;
                                }

                                o_LisOrder.f03_SpecimenIds.Add(o_LisOrder.f04_InstumentSpecimenIds[2].Trim());
                                o_LisOrder.f04_InstumentSpecimenIds.Clear();
                            }

                            // Whatever tests the instrument listed are replaced by a single "CBC"
                            // test entry.
                            o_LisOrder.f05_TestIds.Clear();

                            xAstmTestInfo o_Test = new xAstmTestInfo(storage_);

                            o_Test.c04_TestCode = "CBC";
                            o_LisOrder.f05_TestIds.Add(o_Test);

                            o_LisOrder.f16_SpecimenDescriptor.c01_SpecimenType = "BLD";
                            o_LisOrder.f23_ResultsReportTimestamp = DateTime.Now;

                            // The clone's result list is emptied and refilled from the original
                            // order's results below, so it ends up holding only the filtered
                            // results.
                            xAstmOrder o_NOrder = o_LisOrder.Clone(storage_, true);

                            // Copy order fields and changed some other things...
                            o_NOrder.Results.Clear();

                            foreach (xAstmResult o_Result in o_LisOrder.Results)
                            {
                                // Results whose first test id has one of these four codes as its
                                // first extra component are dropped. Every result must carry at
                                // least one test id with at least one extra component.
                                if ((o_Result.f03_TestIds[0].ExtraComps[0] == "SCAT_DIFF") ||
                                    (o_Result.f03_TestIds[0].ExtraComps[0] == "DIST_RBC") ||
                                    (o_Result.f03_TestIds[0].ExtraComps[0] == "DIST_PLT") ||
                                    (o_Result.f03_TestIds[0].ExtraComps[0] == "DIST_WBC"))
                                    continue;

                                // The extra component is promoted to the test code field.
                                o_Result.f03_TestIds[0].c04_TestCode = o_Result.f03_TestIds[0].ExtraComps[0];

                                // Abnormal flag "W" is mapped to "A". This requires at least one
                                // flag entry on each result.
                                if (o_Result.f07_ResultAbnormal[0] == "W") o_Result.f07_ResultAbnormal[0] = "A";
                                // Every forwarded result is marked with status "F".
                                o_Result.f09_ResultStatus = "F";

                                o_Result.f11_PerformingTech = o_Result.f11_PerformingTech.Trim();

                                o_NOrder.Results.Add(o_Result);
                            }

                            orders.Add(o_NOrder);
                        }


                        // The patient's orders are replaced by the rebuilt clones, with one clone
                        // per original order.
                        o_Patient.Orders.Clear();

                        foreach (xAstmOrder item in orders)
                        {
                            o_Patient.Orders.Add(item);
                        }
                    }
                }
                catch (Exception ex)
                {
                    m_log.Error("Exception: " + ex.Message);
                    m_log.Error(ex.StackTrace);
                    // Any exception during the rewrite aborts the message, and no results are
                    // posted.
                    return;
                }

                //
                // Create inbound results message (xwmResults in this case)
                //
                PacketBuffer payload_ = new PacketBuffer();

                // The rewritten storage is serialized into a results wire message addressed to the
                // data server.
                Log.Debug("Creating Results Message for DS");

                xwmResults xwm_ = new xwmResults();

                // Each results message gets a fresh uid.
                xwm_.MessageUid = Guid.NewGuid();
                xwm_.SendingEntityUidType = kvKey.ENTITY_MODULE_UID;
                xwm_.SendingEntityUid = ConfigDb.Instance.EngineUid;

                xwm_.RecipientEntityUidType = kvKey.ENTITY_SYSTEM;
                // The recipient is a system entity with an empty uid. Actual delivery uses the
                // data server uid given to xmRoutedWireMessage below.
                xwm_.RecipientEntityUid = Guid.Empty;

                xwm_.SourceDeviceUid = this.ModuleUid;
                xwm_.BlobType = kvKey.ASTM_1381_OBJECT;
                // Serialize fills payload_, and GetRangeCopy copies exactly payload_.Length bytes
                // from it.
                xwm_.BinaryBlob = storage_.Serialize(payload_).GetRangeCopy(0, payload_.Length);

                PostToParent(new xmRoutedWireMessage(this.ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, xwm_));
            }
        }

        /// <summary>
        /// Gives the engine this module's logger so that its entries share the module's log.
        /// </summary>
        ILogger IAstm1381Callback.ProvideLogger()
        {
            return m_log;
        }

        string IAstm1381Callback.ProvideModuleName()
        {
            return this.ModuleName;
        }

        /// <summary>
        /// Control characters from the engine go to the connector under the resource uid stored
        /// when the resource opened.
        /// </summary>
        void IAstm1381Callback.SendToDevice(eAstmControlChar val_)
        {
            this.WriteDataToConnector(m_ResourceUid, val_);
        }

        /// <summary>
        /// Framed data is written with its frame uid to the same resource as the control
        /// characters.
        /// </summary>
        void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_)
        {
            this.WriteDataToConnector(m_ResourceUid, frameUid_, pb_);
        }

        /// <summary>
        /// Call to initiate connection to the module's assigned resource.
        /// </summary>
        private void ConnectToResource()
        {
            // Only the connecting state is set here. LINKSTATE_OPEN follows when the
            // xmResourceOpen message arrives.
            this.LinkState = eLinkState.LINKSTATE_CONNECTING;
            m_Connector.Post(new xmOpenResource(this.ModuleUid));
        }

        /// <summary>
        /// Called when a resource has been opened successfully.
        /// </summary>
        /// <param name="xm_">Contains references to the open resource.</param>
        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Connected");

            // Stored so that both SendToDevice overloads address the opened resource.
            m_ResourceUid = xm_.ResourceUid;

            this.LinkState = eLinkState.LINKSTATE_OPEN;
            // The engine is moved to READY_IDLE only after the resource is confirmed open.
            m_AstmImpl.AstmLinkState = eAstmLinkState.READY_IDLE;
        }

        /// <summary>
        /// Called when a resource has been closed.
        /// </summary>
        /// <param name="xm_">Contains references to the open resource.</param>
        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");

            // Only the resource uid is cleared. LinkState is not changed here; transport errors
            // and DestroyTranslator are what set it to closed.
            m_ResourceUid = Guid.Empty;
        }

        /// <summary>
        /// Called when the connector has data available for the module.
        /// </summary>
        /// <param name="xm_">Contains the data.</param>
        private void HandleMessage(xmDataAvailable xm_)
        {
            // Raw bytes go to the engine, which raises OnAstmMessageReceived and the other
            // callbacks as frames complete.
            m_AstmImpl.HandleNewData(xm_.Data);
        }

        /// <summary>
        /// Called when an error has been reported.
        /// </summary>
        /// <param name="xm_">Error message.</param>
        private void HandleMessage(xmError xm_)
        {
            // Transport errors are handled here, while any other error message is forwarded to the
            // parent.
            if (xm_ is xmTransportError)
            {
                xmTransportError err_ = xm_ as xmTransportError;
                
                switch (err_.TransportError)
                {
                    // A lost link and a resource failure are handled identically: both close the
                    // link and mark the engine LINK_DOWN. Other transport error values are
                    // ignored.
                    case eTransportError.LINK_IS_LOST:
                        this.LinkState = eLinkState.LINKSTATE_CLOSED;
                        m_AstmImpl.AstmLinkState = eAstmLinkState.LINK_DOWN;
                        break;

                    case eTransportError.RESOURCE_FAILURE:
                        this.LinkState = eLinkState.LINKSTATE_CLOSED;
                        m_AstmImpl.AstmLinkState = eAstmLinkState.LINK_DOWN;
                        break;
                }
            }
            else
            {
                this.PostToParent(xm_);
            }
        }

        /// <summary>
        /// Called for high level messages except for data available.
        /// </summary>
        /// <param name="xm_">Message to process.</param>
        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The dynamic cast picks the HandleMessage overload by the message's runtime type. A
            // message type with no matching overload raises a RuntimeBinderException at runtime.
            HandleMessage((dynamic)xm_);
        }

        /// <summary>
        /// Handles the xmRun message used to start execution and connect to
        /// the module's assigned resource.
        /// </summary>
        /// <param name="xm_"></param>
        private void HandleMessage(xmRun xm_)
        {
            // The run message only starts the connection. The worker thread was already created in
            // InitializeTranslator.
            ConnectToResource();
        }

        /// <summary>
        /// Handles message used by the TDM to request information about
        /// this respresentative device.
        /// </summary>
        /// <param name="xm_"></param>
        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            // The reply identifies this module as a translator, using the module's uid, name and
            // configured description.
            xmDeviceInfoAvailable xm = new xmDeviceInfoAvailable(this.ModuleUid);
            xm.DevInfo = new DeviceInfo()
            {
                DeviceUid = this.ModuleUid,
                DeviceType = kvDeviceType.TRANSLATOR,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };

            PostToParent(xm);
        }

        /// <summary>
        /// Handle messages from the data server.
        /// </summary>
        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            // Only order wire messages are handled; other routed wire messages are ignored.
            if (xm_.xwmMessage is xwmOrder)
            {
                xwmOrder xwm = xm_.xwmMessage as xwmOrder;

                PacketBuffer pb_ = new PacketBuffer(xwm.BinaryBlob, false);

                //Deserialize...
                xAstmStorage o_Session = new xAstmStorage();

                // Return true if no errors
                if (!o_Session.Deserialize(pb_, true))
                {
                    // If the blob cannot be deserialized, the error is logged and the order is
                    // dropped without any status reply.
                    m_log.Error("Unable to deserilize ASTM from " + xwm.GetType().ToString() + ", " + xwm.MessageUid.ToString());
                    return;
                }

                // Header stuff...
                xAstmHeader o_Header = o_Session.Header;

                // Empty the sender ID field...
                o_Header.f05_SenderId.Add(string.Empty);
                o_Header.f12_ProcessingID = string.Empty;

                o_Header.f14_Timestamp = DateTime.MinValue;
                // The header is reset before queuing: an empty sender component is appended, and
                // the processing ID, timestamp and version are overwritten.
                o_Header.f13_Version = "E1394-97";

                // Patient stuff...
                xAstmPatient o_Patient = o_Header.Patients[0];

                // Only the first patient is reshaped, so Patients must have at least one entry.
                o_Patient.TrimBlankFields = false;

                // Swap pactice id into SS field
                o_Patient.f05_SSN = o_Patient.f03_PracticeId;

                // The practice id now travels in the SSN field. The results path copies f05_SSN
                // back into f03_PracticeId.
                o_Patient.f03_PracticeId = string.Empty;
                o_Patient.f04_LabId = string.Empty;

                // Build physician name...
                string str_PhysName = o_Patient.f14_Physicians[0].c02_LastName + "," + o_Patient.f14_Physicians[0].c03_FirstName;

                // The physician name is built as "Last,First" and cut to 20 characters, then
                // stored alone in the last-name component. At least one physician entry is
                // required.
                if (str_PhysName.Length > 20)
                {
                    str_PhysName = str_PhysName.Substring(0, 20);
                }

                o_Patient.f14_Physicians[0].c01_ID = string.Empty;
                o_Patient.f14_Physicians[0].c02_LastName = str_PhysName.Trim();
                o_Patient.f14_Physicians[0].c03_FirstName = string.Empty;
                o_Patient.f14_Physicians[0].c04_Initial = string.Empty;
                o_Patient.f14_Physicians[0].c05_Suffix = string.Empty;
                o_Patient.f14_Physicians[0].c06_Title = string.Empty;

                o_Patient.f36x_PatientType = string.Empty;


                // Order stuff...
                xAstmOrder o_Order = o_Patient.Orders[0];
                // Only the first order of the first patient is reshaped, so Orders must have at
                // least one entry.
                string str_Tmp = o_Order.f03_SpecimenIds[0];    // LIS ID, Save it...

                // Swap ID's
                o_Order.f03_SpecimenIds[0] = string.Empty;
                // With a single incoming id, the specimen ids become empty, empty, the LIS id and
                // "B".
                o_Order.f03_SpecimenIds.Add(string.Empty);
                o_Order.f03_SpecimenIds.Add(str_Tmp);
                o_Order.f03_SpecimenIds.Add("B");

                // Action code "N" and record type "Q" mark the order as downloaded from the
                // server. Unmatched-query placeholders use "Y" instead.
                o_Order.f12_ActionCode = "N";
                o_Order.f08_SpecimenCollectionTimestamp = DateTime.MinValue;
                o_Order.f26_RecordType = "Q";

                // Swap Order Code into test Code field
                foreach (xAstmTestInfo item in o_Order.f05_TestIds)
                {
                    // Each test code is moved into an extra component, leaving the test code field
                    // empty.
                    string str_OrderCode = item.c04_TestCode;

                    item.c04_TestCode = string.Empty;
                    item.ExtraComps.Add(str_OrderCode);
                }

                //
                // Queue it up
                //
                xAstmQueueEntry o_Queue = new xAstmQueueEntry()
                {
                    ContainerXwmType = xwm.GetType().AssemblyQualifiedName,
                    MessageUid = xwm.MessageUid,
                    Storage = o_Session
                };

                // QueryBased only buffers the order, which then reaches the device through a query
                // lookup. Auto and Manual both buffer it and queue it for immediate sending.
                // UploadOnly discards it, and any other value does nothing.
                switch (m_params["download_type"])
                {
                    case "QueryBased":
                        m_RoutedMsgBuffer.Add(o_Queue);
                        break;

                    case "Auto":
                        m_RoutedMsgBuffer.Add(o_Queue);
                        m_DeviceMsgQue.Add(o_Queue);
                        break;

                    case "Manual":
                        m_RoutedMsgBuffer.Add(o_Queue);
                        m_DeviceMsgQue.Add(o_Queue);
                        break;

                    case "UploadOnly":
                        m_log.Debug("Order received for an Upload Only Instrument");
                        break;
                }
            }
        }

        /// <summary>
        /// The head entry is peeked, not removed, and vmMsg is set before the hand-off so the
        /// worker will not dispatch again before the outcome callbacks run.
        /// </summary>
        private void ProcessDeviceQue()
        {
            xAstmQueueEntry o_Entry = m_DeviceMsgQue.Peek();
            if (o_Entry == null)
                return;

            vmMsg.Value = o_Entry;

            // Order entries, including unmatched-query placeholders, get a last formatting pass
            // here, just before they are sent.
            if (o_Entry.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName)
            {
                foreach (xAstmPatient o_Patient in o_Entry.Storage.Header.Patients)
                {
                    // Clearing the physicians discards the name that
                    // HandleMessage(xmRoutedWireMessage) built for this order.
                    o_Patient.f14_Physicians.Clear();
                    o_Patient.FormatDateTime_f08 = "yyyyMMdd";
                    // The location becomes three component delimiters followed by a single space.
                    o_Patient.f26_Location = string.Empty + 
                            o_Entry.Storage.ComponentDelimiter.ToString() +
                            o_Entry.Storage.ComponentDelimiter.ToString() +
                            o_Entry.Storage.ComponentDelimiter.ToString() + " ";
                    o_Patient.f36x_PatientType = string.Empty;

                    foreach (xAstmOrder o_Order in o_Patient.Orders)
                    {
                        o_Order.f16_SpecimenDescriptor.c01_SpecimenType = string.Empty;
                    }

                    // The termination code is set inside the patient loop, so it is assigned the
                    // same value once per patient.
                    o_Entry.Storage.Terminator.f03_TerminationCode = "N";
                }
            }

            // The outcome arrives later through OnAstmMessageSent or OnAstmMessageFail, which
            // clear vmMsg.
            m_AstmImpl.QueMessageToDevice(o_Entry.Storage);
        }

        /// <summary>
        /// The loop polls once per second and exits as soon as the exit event is signalled. It
        /// dispatches only while the link is open, the queue is non-empty and no entry is in
        /// flight.
        /// </summary>
        private void ToDeviceQueProc(ManualResetEvent exitEvent_)
        {
            while (true)
            {
                if (exitEvent_.WaitOne(1000))
                {
                    break;
                }

                if (LinkState == eLinkState.LINKSTATE_OPEN)
                {
                    if (!m_DeviceMsgQue.isEmpty)
                    {
                        if (vmMsg.Value == null)
                        {
                            ProcessDeviceQue();
                        }
                    }
                }
            }
        }

        protected override void InitializeTranslator()
        {

            // Buffered orders are reloaded from disk, but the device queue starts empty. Reloaded
            // entries therefore reach the device only through query lookups against
            // m_RoutedMsgBuffer.
            m_RoutedMsgBuffer.ReadFromDisk();

            // Create Astm implementation...
            m_AstmImpl.Initialize(this);
            // Nothing is in flight at start. The engine is initialized before the worker thread is
            // created, so the worker never sees an uninitialized engine.
            vmMsg.Value = null;

            //
            // Start the to device queue thread...
            //
            m_ThreadToDevice = ThreadProcImpl.CreateThread("AccessOut-" + ModuleName, ToDeviceQueProc);
        }

        protected override void DestroyTranslator()
        {
            try
            {
                // The worker is stopped and waited for with no timeout before the engine is
                // destroyed, so it cannot hand a message to a destroyed engine. The finally block
                // leaves the link closed even if the shutdown steps throw.
                LinkState = eLinkState.LINKSTATE_CLOSING;

                //
                // Stop the to device queue thread...
                //
                if (m_ThreadToDevice != null)
                {
                    m_ThreadToDevice.Stop();
                    m_ThreadToDevice.WaitForExit(-1);
                }

                m_AstmImpl.Destroy();
            }
            finally
            {
                LinkState = eLinkState.LINKSTATE_CLOSED;
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public QuaritoSysmexXS(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
        {
            // The buffer file is named after the module and kept in the configured database
            // directory. ReadFromDisk in InitializeTranslator loads it.
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, this.ModuleName + "-queue.db"));
        }
    }
}
