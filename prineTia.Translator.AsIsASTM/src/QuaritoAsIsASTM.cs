/*
 * Connects a framework connector resource to an ASTM 1381 link layer. Framework messages enter
 * through ReceiveMessage and go by runtime type to the HandleMessage overloads. An xmRun opens the
 * resource, and the xmResourceOpen reply stores the resource id and starts ASTM linking. Incoming
 * bytes are then fed to the ASTM implementation, which calls back through IAstm1381Callback to
 * write control characters and frames to the stored resource id and to report received messages,
 * which are only logged.
 */
using System;
using System.Linq;

using prineTia.Framework;

namespace prineTia.Translator.AsIsASTM
{
	public class QuaritoAsIsASTM : xTranslatorBase, IAstm1381Callback
	{
		#region Member Vars for all device handling

		/// <summary>
		/// Created with the object, but it needs InitializeTranslator to register this class as its
		/// callback before it can send or report anything.
		/// </summary>
		xAstm1381Impl m_AstmImpl = new xAstm1381Impl();
		/// <summary>
		/// Guid.Empty until xmResourceOpen arrives and again after xmResourceClosed; both
		/// SendToDevice overloads write to whatever value is held here.
		/// </summary>
		Guid m_ResourceUid = Guid.Empty;

		#endregion // Memeber Vars

		//====================================================================//

		#region Interface IAstm1381Callback

		void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_) 
		{
		}

		void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
		{
		}

		void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
		{
			// Both branches serialize and log the whole storage; the presence of a query in the
			// header changes only the heading text.
			xAstmQuery query = storage_.Header.Queries.FirstOrDefault();
			if (query != null)
			{
				PacketBuffer pb = new PacketBuffer();
				// Serializing into a fresh buffer and copying its full range as text logs the
				// complete message.
				storage_.Serialize(pb);
				m_log.Info("ASTM Query Received:");
				m_log.Info(pb.GetRangeCopyAsString(0, pb.Length));
			}
			else
			{
				PacketBuffer pb = new PacketBuffer();
				storage_.Serialize(pb);
				m_log.Info("ASTM Message Received:");
				m_log.Info(pb.GetRangeCopyAsString(0, pb.Length));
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
			WriteDataToConnector(m_ResourceUid, val_);
		}

		void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_)
		{
			WriteDataToConnector(m_ResourceUid, frameUid_, pb_);
		}

		#endregion // Interface IAstm1381Callback

		//====================================================================//

		#region Constructor

		public QuaritoAsIsASTM(xModule module_, xParamDictionary params_, IPluginActivator activator_) 
			: base(module_, params_, activator_) 
		{
		}

		override protected void InitializeTranslator() 
		{
			m_AstmImpl.Initialize(this);
		}
		
		override protected void DestroyTranslator() 
		{
			try
			{
				// LS_CLOSING is held only while Destroy runs; the finally block sets LS_UNKNOWN
				// even if Destroy throws.
				LinkState = eLinkState.LS_CLOSING;

				m_AstmImpl.Destroy();
			}
			finally
			{
				LinkState = eLinkState.LS_UNKNOWN;
			}
		}

		#endregion // Construct and Destruct

		//====================================================================//

		#region Connection Methods

		private void ConnectToResource() 
		{
			LinkState = eLinkState.LS_OPENING;

			// The answer comes back as xmResourceOpen on success or as an xmError, both handled
			// below.
			m_Connector.Post( new xmOpenResource( ModuleUid ) );

		}

		#endregion // Connection Methods

		//====================================================================//

		#region Receive and handle messages

		void HandleMessage( xmResourceOpen xm_ )
		{
			m_log.Debug4("Connected");

			// The resource id is stored before linking starts, so control characters sent while
			// linking reach this resource.
			m_ResourceUid = xm_.ResourceUid;

			LinkState = eLinkState.LS_OPEN;

			m_AstmImpl.AstmLinkState = eAstmLinkState.ALS_LINKING;
		}

		void HandleMessage( xmResourceClosed xm_ )
		{
			m_log.Debug4("Disconnected");
			m_ResourceUid = Guid.Empty;
		}

		void HandleMessage( xmDataAvailable xm_ )
		{
			m_AstmImpl.HandleNewData(xm_.Data);					
		}

		void HandleMessage( xmError xm_ )
		{
			// for connection transport errors, reset the link state;
			// errors that are not transport errors are passed on to our parent

			if ( xm_ is xmTransportError ) 
			{
				xmTransportError error = xm_ as xmTransportError;
				switch (error.TransportError) 
				{
					// Connect failures and generic transport errors reset both the framework and
					// ASTM link states; other transport error codes match no case and are dropped
					// without reaching the parent.
					case eTransportError.TE_CONNECT_FAILED:
					case eTransportError.TE_GENERIC:
					{
						LinkState = eLinkState.LS_UNKNOWN;
						m_AstmImpl.AstmLinkState = eAstmLinkState.ALS_DISCONNECTED;

						// don't send it on as this triggers the framework to attempt a connect inside a connect
						break;
					}

				} // end switch

			}
			else 
				PostToParent( (xmIMessage) xm_ );
		
		} // end HandleMessage(xmError)

		#endregion // Receive and handle messages

		//====================================================================//

		#region Specific handlers for this module

		public override void ReceiveMessage(xmIMessage xm_) 
		{
			// The dynamic cast makes overload resolution happen at runtime on the message's actual
			// type; a type with no matching overload throws a runtime binder exception.
			this.HandleMessage((dynamic)xm_);			
		}
		
		void HandleMessage( xmRun xm_ ) 
		{
			ConnectToResource();
		}
		
		void HandleMessage( xmDeviceInfoReq xm_ ) 
		{
			// The reply describes this module itself as an analyzer device.
			xmDeviceInfoAvailable xm = new xmDeviceInfoAvailable( ModuleUid );
			xm.DevInfo = new DeviceInfo();
			xm.DevInfo.DeviceUid = ModuleUid;
			xm.DevInfo.DeviceType = kvDeviceType.DEVTYPE_ANALYZER;
			xm.DevInfo.DeviceName = ModuleName;
			xm.DevInfo.DeviceDesc = m_module.description;
			PostToParent( xm );
		}

		void HandleMessage( xmRoutedWireMessage xm_ ) 
		{
			// xmRoutedWireMessage is the top level message for picking up XML messages from wires
			// to our device.  Orders cannot be downloaded to this device, so they are rejected.

			if (xm_.xwmMessage is xwmOrder)
			{
				// reject download
				SendStatusMessage( xm_.xwmMessage.MessageUid, kvStatusCode.SC_CANCELLED, "Act 2 Diff cannot accept Downloads of Orders", kvErrorCode.ERRORNONE, null );
			}
			
		} // end HandleMessage(xmRoutedWireMessage )

		private void ProcessDeviceQue() 
		{
		}

		#endregion // Specific handlers
	}

} // end prineTia.Translator.AsIsASTM namespace
