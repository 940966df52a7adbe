/*
 * Translates between a device that speaks ASTM 1381 and the host framework. Messages arrive at
 * ReceiveMessage and are passed by runtime type to the HandleMessage overloads. These open the
 * connector resource on run, store the resource id once it opens, and feed incoming bytes to the
 * ASTM implementation, which calls back through IAstm1381Callback. Received result messages are
 * adjusted for QC specimens, split so that each order carries one result, serialized again and
 * routed to the data server. Outgoing control characters and frames go to the connector through
 * the stored resource id, so sending depends on the resource-open message having been handled
 * first.
 */
using System;
using System.Linq;
using prineTia.Framework;

namespace prineTia.Translator.DCAVantage
{
	public class QuaritoDCAVantage : xTranslatorBase, IAstm1381Callback
	{
		/// <summary>
		/// Parses and frames the ASTM traffic and reports back through this class's callback
		/// methods once InitializeTranslator has registered this instance with it.
		/// </summary>
		private xAstm1381Impl m_AstmImpl = new xAstm1381Impl();
		/// <summary>
		/// Set when the resource opens and reset to empty when it closes; both SendToDevice
		/// overloads address the connector with it.
		/// </summary>
		private Guid m_ResourceUid = Guid.Empty;

		///////////////////////////////////////////////////////////////////////

		public QuaritoDCAVantage(xModule module_, xParamDictionary params_, IPluginActivator activator_)
			: base(module_, params_, activator_)
		{
		}

		protected override void InitializeTranslator()
		{
			// Registers this instance as the callback target, so received messages, logging and
			// sends all route back through the interface methods below.
			m_AstmImpl.Initialize(this);
		}

		protected override void DestroyTranslator()
		{
			try
			{
				LinkState = eLinkState.Closing;
				m_AstmImpl.Destroy();
			}
			finally
			{
				// Runs in finally so the link ends up Closed even if Destroy throws.
				LinkState = eLinkState.Closed;
			}
		}

		///////////////////////////////////////////////////////////////////////

		#region IAstm1381Callback implementation

		void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
		{
		}

		void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
		{
		}

        void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
		{
            bool bIsQC = false;
            // Messages that carry a query record are ignored, and nothing is posted for them; only
            // result messages go on.
            if (storage_.Header.Queries.FirstOrDefault() == null)
            {
                foreach (xAstmPatient patient in storage_.Header.Patients)
                {
                    foreach (xAstmOrder order in patient.Orders)
                    {
                        // Only the first instrument specimen id is examined, and only when it has
                        // at least two characters; shorter ids go straight to the action code
                        // changes after this block.
                        if (order.f04_InstumentSpecimenIds[0].Length > 1)
                        {
                           
                            //If not QC
                            if (order.f04_InstumentSpecimenIds[0].Substring(0, 1).ToUpper() == "S")
                            {
                                // Moves on to the next order, so orders whose id starts with S
                                // keep their own action code, specimen type and record type.
                                continue;
                            }
                            if (order.f04_InstumentSpecimenIds[0].Substring(0, 1).ToUpper() == "C")
                            {
                                string specType = string.Empty;
                                bIsQC = true;
                                if (!(order.f04_InstumentSpecimenIds[0].Length > 1))
                                {
                                    m_log.Error("QC order received w/o a Lot Number");
                                    return;
                                }
                                else if (order.f04_InstumentSpecimenIds[0].Length < 3)
                                {
                                    // Returning here drops the whole message, including orders
                                    // already adjusted, and nothing is posted.
                                    m_log.Error("Missing QC Level indicator: " + order.f04_InstumentSpecimenIds[0]);
                                    return;
                                }
                                else
                                {
                                    // The third character picks the QC level: 1 sets patient type
                                    // 10 and makes the lab id the second instrument specimen id
                                    // plus "L"; 2 sets type 12 with suffix "H". Any other
                                    // character leaves the patient unchanged and specType empty.
                                    switch (order.f04_InstumentSpecimenIds[0].Substring(2, 1))
                                    {
                                        case "1":
                                            patient.f36x_PatientType = "10";
                                            patient.f04_LabId = order.f04_InstumentSpecimenIds[1] + "L";
                                            specType = "L";
                                            break;
                                        case "2":
                                            patient.f36x_PatientType = "12";
                                            patient.f04_LabId = order.f04_InstumentSpecimenIds[1] + "H";
                                            specType = "H";
                                            break;
                                    }

                                    // Ten digits of month, day, hour, minute and second followed
                                    // by L, H or nothing become the specimen id, so it depends on
                                    // the local clock at the moment of receipt.
                                    string timeStamp = DateTime.Now.ToString("MMddHHmmss") + specType;
                                    order.f03_SpecimenIds[0] = timeStamp;
                                }
                            }
                            else
                            {
                                // Any first letter other than S or C copies the instrument
                                // specimen id into the specimen id unchanged.
                                order.f03_SpecimenIds[0] = order.f04_InstumentSpecimenIds[0];
                                bIsQC = true;
                            }

                            if (!bIsQC)
                            {
                                return;
                            }
                        }
                        // Applied to every order not skipped by the S check, including those with
                        // short ids.
                        order.f12_ActionCode = "N"; // Result is marked as worklist complete.
                        order.f16_SpecimenDescriptor.c01_SpecimenType = string.Empty; //DCA sends wrong input of N (serum)
                        order.f26_RecordType = "F"; //Final
                    }
                }

                // Builds a fresh message instead of editing the received one, copying the
                // delimiters so that serialization uses the same separators the device sent.
                xAstmStorage new_ = new xAstmStorage();
                xAstmHeader headerNew = new xAstmHeader(new_);
                new_.ComponentDelimiter = storage_.ComponentDelimiter;
                new_.EscapeDelimiter = storage_.EscapeDelimiter;
                new_.FieldDelimiter = storage_.FieldDelimiter;
                new_.RepeatDelimiter = storage_.RepeatDelimiter;
                headerNew.f05_SenderId = storage_.Header.f05_SenderId;
                headerNew.f12_ProcessingID = storage_.Header.f12_ProcessingID;
                headerNew.f13_Version = storage_.Header.f13_Version;
                headerNew.f14_Timestamp = storage_.Header.f14_Timestamp;
                new_.Header = headerNew;

                new_.Terminator = storage_.Terminator.Clone(storage_);

                //make sure 1 op frame contains only 1 test order and 1 result.
                foreach (xAstmPatient patient in storage_.Header.Patients)
                {
                    // The patient is cloned without orders, and its orders are rebuilt below with
                    // one per result.
                    xAstmPatient patientCopy = patient.Clone(storage_, true);
                    patientCopy.Orders.Clear();
                    new_.Header.Patients.Add(patientCopy);

                    foreach (xAstmOrder order in patient.Orders)
                    {
                        // Numbering restarts for each original order. For example, an order with
                        // three results becomes three orders numbered 1, 2 and 3, each holding one
                        // result numbered 1. An order with no results produces no order.
                        int resulSeqNr = 1;
                        foreach (xAstmResult result in order.Results)
                        {
                            xAstmOrder orderN = order.Clone(storage_, true);
                            orderN.Results.Clear();
                            orderN.f02_SequenceNr = resulSeqNr++;
                            // Replaces the cloned test list with a single test that carries this
                            // result's test code.
                            orderN.f05_TestIds = new xAstmSerializableList<xAstmTestInfo>
                            {
                                new xAstmTestInfo(new_)
                                {
                                    c04_TestCode = result.f03_TestIds[0].c04_TestCode // 1 Order = 1 test
                                }
                            };

                            xAstmResult resultN = result.Clone(storage_);
                            resultN.f02_SequenceNr = 1;
                            orderN.Results.Add(resultN);
                            patientCopy.Orders.Add(orderN);
                        }
                    }
                }

                // The serialized bytes are copied only up to the buffer's written length and sent
                // as an ASTM blob.
                PacketBuffer pb = new PacketBuffer();
                xwmResults m_xm = new xwmResults
                {
                    MessageUid = Guid.NewGuid(),
                    SendingEntityUidType = kvKey.Device,
                    SendingEntityUid = ConfigDb.Instance.EngineUid,
                    RecipientEntityUidType = kvKey.DataServer,
                    RecipientEntityUid = Guid.Empty,
                    SourceDeviceUid = ModuleUid,
                    BlobType = kvKey.NamedObjectAstm,
                    BinaryBlob = new_.Serialize(pb).GetRangeCopy(0, pb.Length),
                };
                // Addressed to the data server id from the configuration rather than to the empty
                // recipient in the payload.
                PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, m_xm));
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
			// If the resource has not opened or has since closed, m_ResourceUid is empty at this
			// point.
			WriteDataToConnector(m_ResourceUid, val_);
		}

		void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_)
		{
			WriteDataToConnector(m_ResourceUid, frameUid_, pb_);
		}

		#endregion

		///////////////////////////////////////////////////////////////////////

		#region Useful methods

		private void ConnectToResource()
		{
			// Opening ends when the connector answers with xmResourceOpen, which sets Connected.
			LinkState = eLinkState.Opening;
			m_Connector.Post(new xmOpenResource(ModuleUid));
		}

		#endregion

		#region Message processing code

		private void HandleMessage(xmResourceOpen xm_)
		{
			m_log.Debug4("Connected");

			// resource opens either when a resource is created or openned
			// and device connects
			m_ResourceUid = xm_.ResourceUid;

			// other one is Link Established, which happens when m_AstmImpl established communication
			LinkState = eLinkState.Connected;

			// allows in future comms to happen - it has to be here because when we run we don't connect right off the bat
			m_AstmImpl.AstmLinkState = eAstmLinkState.Idle;
		}

		private void HandleMessage(xmResourceClosed xm_)
		{
			m_log.Debug4("Disconnected");
			m_ResourceUid = Guid.Empty;
		}

		private void HandleMessage(xmDataAvailable xm_)
		{
			m_AstmImpl.HandleNewData(xm_.Data);
		}

		private void HandleMessage(xmError xm_)
		{
			// Only Fatal and ResourceClosed transport errors change state, marking both the
			// translator link and the ASTM link closed; other transport errors are ignored.
			if (xm_ is xmTransportError)
			{
				xmTransportError err = xm_ as xmTransportError;
				switch (err.TransportError)
				{
					case eTransportError.Fatal:
					case eTransportError.ResourceClosed:
						LinkState = eLinkState.Closed;
						m_AstmImpl.AstmLinkState = eAstmLinkState.Closed;
						break;
				}
			}
			else
			{
				// unrecognized error - lets pass it to parent and hope it knows what to do with it
				PostToParent(xm_);
			}
		}

		#endregion

		public override void ReceiveMessage(xmIMessage xm_)
		{
			// The cast to dynamic resolves the overload at runtime from the message's actual type,
			// so each message type reaches its matching private HandleMessage.
			this.HandleMessage(xm_ as dynamic);
		}

		private void HandleMessage(xmRun xm_)
		{
			// Receiving a run message is what starts the connection; nothing opens the resource
			// before it.
			ConnectToResource();
		}

		private void HandleMessage(xmDeviceInfoReq xm_)
		{
			xmDeviceInfoAvailable info = new xmDeviceInfoAvailable(ModuleUid);
			info.DevInfo = new DeviceInfo
			{
				DeviceUid = ModuleUid,
				DeviceType = kvDeviceType.LabAnalyzer,
				DeviceName = ModuleName,
				DeviceDesc = m_module.description,
			};
			PostToParent(info);
		}

		private void HandleMessage(xmRoutedWireMessage xm_)
		{
			// we don't support order downloading over ASTM
			if (xm_.xwmMessage is xwmOrder)
			{
				// so we reject all of it
				xwmOrder order = xm_.xwmMessage as xwmOrder;
				// Every order download is answered with a rejection status tied to that order's
				// MessageUid; other routed messages are ignored.
				base.SendStatusMessage(order.MessageUid, kvStatusCode.ORDER_REJECTED, "DCAVantage does not support Downloading");
			}
		}
	}
}
