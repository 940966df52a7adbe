/*
 * Bridges an instrument connection and an ASTM 1381 session. Framework messages arrive at
 * ReceiveMessage and are dispatched by runtime type to the HandleMessage overloads, which open the
 * resource, feed incoming bytes to the ASTM session and track link state. The session calls back
 * through the IAstm1381Callback members and writes control characters and frames to the resource
 * held in m_ResourceUid. Received messages without a query are rewritten and forwarded to the data
 * server, and order downloads are refused.
 */
using System;
using System.Linq;

using prineTia.Framework;


namespace prineTia.Translator.BioRadD10 {
    public class QuaritoBioRadD10 : xTranslatorBase, IAstm1381Callback {

        public QuaritoBioRadD10(xModule module_, xParamDictionary params_, IPluginActivator activator_)
			: base(module_, params_, activator_) {
		}

		protected override void InitializeTranslator() {
			m_AstmImpl.Initialize( this );
		}

		protected override void DestroyTranslator() {
			try {
				// Graceful disconnect is announced before the session is destroyed, and the
				// finally block leaves the link DISABLED even if Destroy throws.
				LinkState = eLinkState.GRACEFUL_DISCON;

				m_AstmImpl.Destroy();
			}
			finally {
				LinkState = eLinkState.DISABLED;
			}
		}

        #region Astm1381 Implementation

		private xAstm1381Impl			m_AstmImpl = new xAstm1381Impl();
		#endregion

		#region Ill-formed messages from BioRad D10 

		/// <summary>
		/// Empty until xmResourceOpen arrives and cleared again on close, so any write made while
		/// disconnected targets Guid.Empty.
		/// </summary>
		Guid					m_ResourceUid = Guid.Empty;

        #endregion

        void IAstm1381Callback.OnAstmMessageSent( xAstmStorage storage_ ) {
		}

		void IAstm1381Callback.OnAstmMessageFail( xAstmStorage storage_ ) {
		}

        //don't handle dowload, and no need to return specimen information to BioRad D10.
        void IAstm1381Callback.OnAstmMessageReceived( xAstmStorage storage_ ) {
			var query = storage_.Header.Queries.FirstOrDefault();
			// Only messages without a query are forwarded; a message carrying a query is dropped,
			// since nothing is returned to the instrument.
			if ( null == query ) {
				foreach (var patient in storage_.Header.Patients) {
					foreach (var order in patient.Orders) {
						order.f12_ActionCode = "N";//keep orders
						order.f16_SpecimenDescriptor.c01_SpecimenType = string.Empty;
						order.f26_RecordType = "F";

						foreach (var result in order.Results) {
							// Needs each result to have at least one test id with at least one
							// extra component, or the indexing throws. For example, test code A1C
							// with extra component 1 becomes A1C-1.
							var testCode = result.f03_TestIds[0].c04_TestCode;
							testCode = testCode + "-" + result.f03_TestIds[0].ExtraComps[0];
							result.f03_TestIds[0].c04_TestCode = testCode;
							result.f09_ResultStatus = "F";
						}
					}
				}
				//发送消息
				var pb = new PacketBuffer();
				var xwm = new xwmResults {

					MessageUid = Guid.NewGuid(),
					SendingEntityUidType = kvKey.QUARITO_UID,
					SendingEntityUid = ConfigDb.Instance.EngineUid,
					RecipientEntityUidType = kvKey.DATASERVER_UID,
					RecipientEntityUid = Guid.Empty,

					SourceDeviceUid = ModuleUid,
					BlobType = kvKey.ASTM5_STORAGE,
					BinaryBlob = storage_.Serialize( pb ).GetRangeCopy( 0, pb.Length )
				};

				PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, xwm));
			}
        }

        ILogger IAstm1381Callback.ProvideLogger() {
			return m_log;
		}

		string IAstm1381Callback.ProvideModuleName() {
			return this.ModuleName;
		}

		void IAstm1381Callback.SendToDevice( eAstmControlChar val_ ) {
			WriteDataToConnector( m_ResourceUid, val_ );
		}

		void IAstm1381Callback.SendToDevice( Guid frameUid_, PacketBuffer pb_ ) {
			WriteDataToConnector( m_ResourceUid, frameUid_, pb_ );
		}

		#region Message Pump

		void ConnectToResource() {
			LinkState = eLinkState.ATTEMPT_CON;

			m_Connector.Post( new xmOpenResource( ModuleUid ) );
		}

        private void HandleMessage(xmResourceOpen xm_) {
			m_log.Debug4("Connected");
			m_ResourceUid = xm_.ResourceUid;

			LinkState = eLinkState.CONNECTED;

			// The ASTM session learns of the connection only after m_ResourceUid is set, so its
			// first writes reach the opened resource.
			m_AstmImpl.AstmLinkState = eAstmLinkState.CONNECTED;
		}

		private void HandleMessage(xmResourceClosed xm_) {
			m_log.Debug4("Disconnected");
			// Once cleared, the link and the ASTM session stay disconnected until the resource
			// reopens.
			m_ResourceUid = Guid.Empty;
			LinkState = eLinkState.DISABLED;
			m_AstmImpl.AstmLinkState = eAstmLinkState.DISCONNECTED;
		}

		private void HandleMessage(xmDataAvailable xm_) {
			m_AstmImpl.HandleNewData(xm_.Data);
		}

		private void HandleMessage(xmError xm_) {
			// Only input and output transport errors drop the link. Other transport errors are
			// swallowed, and non-transport errors are passed up to the parent.
			if (xm_ is xmTransportError xmte_) {
				switch (xmte_.TransportError) {
					case eTransportError.ERROR_IN:
					case eTransportError.ERROR_OUT:
						LinkState = eLinkState.DISABLED;
						m_AstmImpl.AstmLinkState = eAstmLinkState.DISCONNECTED;
						break;
					default:
						break;
				}
			}
			else PostToParent(xm_);
		}

		public override void ReceiveMessage(xmIMessage xm_) {
			// The dynamic cast picks the HandleMessage overload that matches the message's runtime
			// type at run time.
			HandleMessage((dynamic)xm_);
		}

		private void HandleMessage(xmRun xm_) {
			ConnectToResource();
		}

		private void HandleMessage(xmDeviceInfoReq xm_) {
			var xm = new xmDeviceInfoAvailable(ModuleUid);
			xm.DevInfo = new DeviceInfo {
				DeviceUid = ModuleUid,
				DeviceType = kvDeviceType.TRANSLATOR_QUARITO_DEVICE,
				DeviceName = ModuleName,
				DeviceDesc = m_module.description
			};
			PostToParent(xm);
		}

		private void HandleMessage(xmRoutedWireMessage xm_) {
			// Any routed order gets a NOT_SUPPORTED status, and other routed wire messages are
			// ignored.
			if (xm_.xwmMessage is xwmOrder xm) {
				SendStatusMessage(xm.MessageUid, kvStatusCode.NOT_SUPPORTED,
				 "BioRadD10 does not support Downloading");
			}
		}

		#endregion
	}
}
