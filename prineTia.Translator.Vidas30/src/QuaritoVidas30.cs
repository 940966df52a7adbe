/*
 * Connects a Vidas instrument to the framework's message routing, translating between the
 * instrument's native record text and xAstmStorage. Received bytes drive the HandleNewData state
 * machine, which acknowledges the instrument's ENQ and checks each GS-terminated block. On EOT it
 * hands the frame to a polling thread, which converts it to ASTM results and posts them to the
 * data server. Orders arriving as xmRoutedWireMessage become one native record per test, stored in
 * a disk-backed list and an in-memory queue that a second thread drains by bidding with ENQ,
 * sending the head entry and closing with ETX and EOT once acknowledged. The byte handler, both
 * threads and the ACK timer coordinate through the shared VidasLineState value, the retry counter
 * and the frame queue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using prineTia.Framework;

namespace prineTia.Translator.Vidas30
{
	/// <summary>
	/// InitializeTranslator passes this object both as the translator that writes to the connector
	/// and as the IVidasCallBack that receives completed frames.
	/// </summary>
	public class QuaritoVidas30 : xTranslatorBase, IVidasCallBack	
	{
		///Timers
		///
		public tmpVidas30_TimerBox m_TimerBox = new tmpVidas30_TimerBox();

		public const int MaxDownloadRetryCount = 3;

		/// <summary>
		/// Remaining retries, tested before being decremented. Read and written by the byte
		/// handler, the sending thread and the timer, hence volatile.
		/// </summary>
		private volatile int m_VidasDownloadRetry = 0;
		/// <summary>
		/// Value restored into m_VidasDownloadRetry when the instrument accepts an ENQ.
		/// </summary>
		private int m_VidasDownloadRetryCount = 0;
		private IVidasCallBack m_cb = null;
		private xTranslatorBase m_trans = null;
		private xParamDictionary m_parms;
		private ThreadProcImpl m_ThreadFromDevice = null;
		private ThreadProcImpl m_ThreadToDevice = null;
		/// <summary>
		/// Hand-off from HandleNewData, which adds each frame on EOT, to FromDeviceQueProc, which
		/// converts them.
		/// </summary>
		private SyncList<PacketBuffer> m_FramesFromDevice = new SyncList<PacketBuffer>();
		/// <summary>
		/// Entries stay at the head until acknowledged or given up; each is mirrored in
		/// m_RoutedMsgBuffer.
		/// </summary>
		private SyncList<Vidas30QueueEntry> m_ToDeviceMsgQue = new SyncList<Vidas30QueueEntry>();
		/// <summary>
		/// Entry currently being sent; set in the Send state and cleared once it leaves both
		/// queues.
		/// </summary>
		private VarMutex<Vidas30QueueEntry> vmGuid = new VarMutex<Vidas30QueueEntry>();
		/// <summary>
		/// Every write to the connector passes this through ProvideResourceUid; it is Guid.Empty
		/// while the resource is closed.
		/// </summary>
		private Guid m_ResourceUid = Guid.Empty;
		

		/// <summary>
		/// Accumulates inbound bytes from the Stx state until EOT; cleared after a NAK and after
		/// each frame is queued.
		/// </summary>
		private PacketBuffer Buffer = new PacketBuffer();
		private volatile eVidasLineState m_VidasLineState;//indicates current Vidas serial port state

		/// <summary>
		/// Control characters that get CR LF appended when written. All start off, and initialize
		/// switches on each name listed in crlf_term_list. ENQ, ETX and EOT are checked here, and
		/// the whole table is handed to each VidasOrder.
		/// </summary>
		public Dictionary<string,bool> crlf_term = new Dictionary<string,bool>(){
			{"STX",false},
			{"ETX",false},
			{"RS",false},
			{"GS",false},
			{"ENQ",false},
			{"EOT",false},
		};

		/// <summary>
		/// Demographic fields written into each downloaded order; the download_demographics_list
		/// parameter can only switch entries on, so pid is always included.
		/// </summary>
		public Dictionary<string,bool> download_Demographics_list = new Dictionary<string,bool>() {
			{"pid",true},//else, send the local guid
			{"name",false},
			{"dob",false},
			{"sex",false}
		};

		public QuaritoVidas30(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
		{
			// Persistent copy of unsent orders under the database directory, reloaded by
			// InitializeTranslator.
			m_RoutedMsgBuffer = new DiskBackedSyncList<Vidas30QueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db"));
		}

		void IVidasCallBack.OnCompleteMessageSent()
		{
		}

		void IVidasCallBack.OnMessageFailed(string reason_)
		{
		}

		Guid IVidasCallBack.ProvideResourceUid()
		{
			return m_ResourceUid;
		}

		/// <summary>
		/// Runs on the FromDeviceQueProc thread once per EOT-terminated frame.
		/// </summary>
		void IVidasCallBack.OnCompleteMessageReceived(PacketBuffer pb_)
		{
			try
			{
				xAstmStorage astm = Generate_xAstm(pb_);
				PacketBuffer pb = new PacketBuffer();
				// The ASTM structure is serialized into pb and its first pb.Length bytes become
				// the blob; the message goes to the data server with no specific recipient
				// session.
				xwmResults results = new xwmResults()
				{
					MessageUid = Guid.NewGuid(),
					SendingEntityUidType = kvKey.SWITCH_MODULE_UID,
					SendingEntityUid = ConfigDb.Instance.EngineUid,
					RecipientEntityUidType = kvKey.HOST_SESSION_UID,
					RecipientEntityUid = Guid.Empty,
					SourceDeviceUid = ModuleUid,
					BlobType = kvKey.X_ASTR_STRUCT,
					BinaryBlob = astm.Serialize(pb).GetRangeCopy(0, pb.Length)
				};
				PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, results));
			}
			catch (Exception e)
			{
				// Any failure here, including a null from Generate_xAstm, is logged and the frame
				// is dropped.
				m_log.Error("Exception: " + e.Message);
				m_log.Error(e.StackTrace);
			}
		}

		private void ConnectToResource()
		{
			// Stays ATTEMPTING_LINK_OPEN until xmResourceOpen moves the link to READY.
			LinkState = eLinkState.ATTEMPTING_LINK_OPEN;
			m_Connector.Post(new xmOpenResource(ModuleUid));
		}

		private void HandleMessage(xmResourceOpen xm_)
		{
			m_log.Debug4("Connected");
			m_ResourceUid = xm_.ResourceUid;
			LinkState = eLinkState.READY;
		}

		private void HandleMessage(xmResourceClosed xm_)
		{
			m_log.Debug4("Disconnected");
			m_ResourceUid = Guid.Empty;
		}

		private void HandleMessage(xmDataAvailable xm_)
		{
			HandleNewData(xm_.Data);
		}

		private void HandleMessage(xmError xm_)
		{
			if (xm_ is xmTransportError)
			{
				xmTransportError xm = xm_ as xmTransportError;
				// Transport errors other than the two below are ignored.
				switch (xm.TransportError)
				{
					// The link is marked closed and no reconnect is attempted.
					case eTransportError.CannotConnectToVehicle:
						LinkState = eLinkState.DEMANDING_CLOSED;
						break;
					// The link is marked closed and the resource is requested again at once.
					case eTransportError.LostConnectionToVehicle:
						LinkState = eLinkState.DEMANDING_CLOSED;
						ConnectToResource();
						break;
				}
			}
			else//let parent decide what to do with it
			{
				PostToParent(xm_);
			}
		}

		public eVidasLineState VidasLineState
		{
			get
			{
				return m_VidasLineState;
			}
			set
			{
				m_VidasLineState = value;
				// Each transition is logged, so this setter traces the whole protocol.
				m_log.Debug2("Vidas30 transition: eVidasLineState." + m_VidasLineState.ToString());
			}
		}

		/// <summary>
		/// parms_ is kept for doChecksum, while both lists below are read from m_params.
		/// </summary>
		public void initialize(xTranslatorBase translator_, IVidasCallBack cb_,int dwnretry, xParamDictionary parms_)
		{
			m_cb = cb_;
			m_trans = translator_;
			m_VidasDownloadRetryCount = dwnretry;
			m_VidasDownloadRetry = dwnretry;
			m_parms = parms_;

			// Example: "ENQ|EOT" sets those two entries true; unknown names and the empty default
			// match no key.
			string[] crlftermlist = m_params.ParamString("crlf_term_list", "").Split('|');
			foreach (string crlfterm in crlftermlist)
			{
				if (crlf_term.ContainsKey(crlfterm))
				{
					crlf_term[crlfterm] = true;
				}
			}

			string[] dwndemolist = m_params.ParamString("download_demographics_list", "").Split('|');
			foreach (string dwnDemog in dwndemolist)
			{
				if (download_Demographics_list.ContainsKey(dwnDemog))
				{
					download_Demographics_list[dwnDemog] = true;
				}
			}

			// Subscribes before Init, then stops Wait4Ack so nothing times out before the first
			// ENQ.
			m_TimerBox.Wait4AckTimeOut += Handle_Wait4AckTimeOut;
			m_TimerBox.Init();
			m_TimerBox.StopTimer(eVidasTimer.Wait4Ack);


			m_ThreadFromDevice = ThreadProcImpl.CreateThread("VidasInFrameQue-" + translator_.ModuleName, FromDeviceQueProc);
			m_ThreadToDevice = ThreadProcImpl.CreateThread("VidasOutFrameQue-" + translator_.ModuleName, ToDeviceQueProc);
		}

		/// <summary>
		/// Signals both threads, removes the timer so no timeout fires during shutdown, then waits
		/// for the threads to end.
		/// </summary>
		public void destroy()
		{
			m_ThreadFromDevice.Stop();
			m_ThreadToDevice.Stop();
			
			m_TimerBox.Wait4AckTimeOut -= Handle_Wait4AckTimeOut;
			m_TimerBox.Destroy();
			
			m_ThreadFromDevice.WaitForExit();
			m_ThreadToDevice.WaitForExit();
		}

		/// <summary>
		/// Advances the line state by one received chunk. Idle, Stx, Gs and Eot receive an
		/// instrument message; EnqAck and SendAck take the reply during a download. Chunks in any
		/// other state are discarded.
		/// </summary>
		public void HandleNewData(PacketBuffer pb_)
		{
			try
			{
				switch (VidasLineState)
				{
					case eVidasLineState.Idle:
						//look for the ENQ field, this the beginning of the message
						int EnqPos = (int)pb_.GetPatternPosition(ASTM.ENQ);
						if (EnqPos >= 0)
						{
							//send the ACK message
							m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), eAstmControlChar.ACK);
							VidasLineState = eVidasLineState.Stx;
						}
						break;
					case eVidasLineState.Stx:
						AppendData(pb_);
						// GS is followed by two hex checksum characters, so the check waits until
						// Buffer holds gs + 3 bytes; with GS at index 40 that is 43 bytes.
						int gs = Buffer.GetPatternPosition(ASTM.GS);
						if (gs >= 0)
						{
							// If the checksum characters are still incomplete, the Gs state
							// repeats this check on later chunks.
							VidasLineState = eVidasLineState.Gs;
							if (Buffer.Length >= (gs + 3))
							{
								// The first RS in Buffer begins the checksummed span.
								int Rs = Buffer.GetPatternPosition(ASTM.RS);
								if (doChecksum(gs + 1, Rs, gs))
								{
									//send ack
									m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), eAstmControlChar.ACK);
								}
								else
								{
									//send nak
									m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), eAstmControlChar.NAK);
									// After a NAK the bad block is dropped, so the
									// instrument's retransmission is checked on its own.
									Buffer.Clear();
									VidasLineState = eVidasLineState.Stx;//better luck next time/stay here
									break;
								}
								VidasLineState = eVidasLineState.Eot;
							}
						}
						break;
					case eVidasLineState.Gs:
						AppendData(pb_);
						// Same check as Stx, reached when the checksum characters arrived in a
						// later chunk.
						int gs1 = Buffer.GetPatternPosition(ASTM.GS);
						if (gs1 >= 0)
						{
							if (Buffer.Length >= (gs1 + 3))
							{
								int Rs = Buffer.GetPatternPosition(ASTM.RS);
								if (doChecksum(gs1 + 1, Rs, gs1))
								{
									//send ack
									m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), eAstmControlChar.ACK);
								}
								else
								{
									//send nak
									m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), eAstmControlChar.NAK);
									// As in Stx, the bad block is dropped and reception restarts
									// from Stx.
									Buffer.Clear();
									VidasLineState = eVidasLineState.Stx;//better luck next time/stay here
									break;
								}

								VidasLineState = eVidasLineState.Eot;
							}
						}
						break;
					case eVidasLineState.Eot:
						//look for the EOT field, this is the end of the message
						int EotPos = (int)pb_.GetPatternPosition(ASTM.EOT);
						if (EotPos >= 0)
						{
							// Buffer is copied into a fresh packet so it can be emptied for the
							// next message.
							PacketBuffer pb = new PacketBuffer();
							pb.Write(Buffer.GetRangeCopy(0, Buffer.Length));
							QueueFrameFromDevice(pb);
							VidasLineState = eVidasLineState.Idle;
							Buffer.RemoveRange(0, Buffer.Length);
						}
						break;
					case eVidasLineState.EnqAck:
						// Any reply ends the wait; only a first byte equal to ACK accepts the bid,
						// and then retries are restored to the full count.
						m_TimerBox.StopTimer(eVidasTimer.Wait4Ack);
						byte enqAck = pb_.ReadByte();
						if (enqAck == ASTM.ACK)
						{
							//started the conversation.. go ahead
							VidasLineState = eVidasLineState.Send;
							//reset the retry counter
							m_VidasDownloadRetry = m_VidasDownloadRetryCount;
						}
						else
						{
							//failed to start the conversation.. try again
							VidasLineState = eVidasLineState.EnqNak;
						}
						break;
					case eVidasLineState.SendAck:
						m_TimerBox.StopTimer(eVidasTimer.Wait4Ack);
						// NAK or any other byte leads to SendNak, where ToDeviceQueProc decides
						// whether to resend.
						byte sendAck = pb_.ReadByte();
						if (sendAck == ASTM.ACK)
						{
							VidasLineState = eVidasLineState.SendFinish;
						}
						else
						{
							VidasLineState = eVidasLineState.SendNak;
						}
						break;
					// Rs, Etx and default ignore the chunk.
					case eVidasLineState.Rs:
						break;
					case eVidasLineState.Etx:
						break;
					default:
						break;
				}

			}
			catch (Exception E)
			{
				m_log.Error("Exception: " + E.Message);
				m_log.Error(E.StackTrace);
			}
		}

		public void AppendData(PacketBuffer pb_)
		{
			Buffer.Write(pb_.RawUnsafeBuffer,pb_.Length);
		}

		/// <summary>
		/// Compares the two hex characters at first and first+1 with a mod-256 sum of Buffer from
		/// firstRS through lastGS inclusive. Validation is skipped unless validate_checksum is
		/// exactly "Yes".
		/// </summary>
		private bool doChecksum(int first, int firstRS,int lastGS)
		{
			if (m_parms["validate_checksum"] != "Yes")
			{
				return true;
			}
			// Example: characters "3A" give 3 * 16 + 10 = 58; with RS at 0 and GS at 40 the sum
			// covers 41 bytes.
			byte CHECKSUM = (byte)((xAstmUtil.HexCharToInt(Buffer[first]) * 16) + xAstmUtil.HexCharToInt(Buffer[first + 1]));
			byte computed = xAstmUtil.ChecksumMod256(Buffer.RawUnsafeBuffer, firstRS, lastGS - firstRS + 1);
			return computed == CHECKSUM;
		}

		/// <summary>
		/// Returning to Idle makes ToDeviceQueProc bid for the line again and resend the same head
		/// entry, since the entry stays queued.
		/// </summary>
		public void Handle_Wait4AckTimeOut(object sender, EventArgs e)
		{
				VidasLineState = eVidasLineState.Idle;
			m_log.Info("Ack Receive Timeout");
			// Because the old value is tested, this logs only once the count had already reached
			// zero; nothing is removed from the queue.
			if (m_VidasDownloadRetry-- < 1)
			{
				m_log.Info("Instrument failed to Ack/Nak after maximum tries");
			}
		}

		/// <summary>
		/// Drops any conversation in progress by returning the line to Idle.
		/// </summary>
		public void Handle_WatchDogTimeOut(object sender, EventArgs e)
		{
			m_log.Info("Watchdog Timeout, instrument failing to respond");
			VidasLineState = eVidasLineState.Idle;
		}
		
		public void QueueFrameFromDevice(PacketBuffer frame_)
		{
			m_FramesFromDevice.Add(frame_);
		}

		/// <summary>
		/// Converts at most one frame per 100 ms wake-up; WaitOne returns true once exitEvent_ is
		/// signalled, ending the loop.
		/// </summary>
		private void FromDeviceQueProc(System.Threading.ManualResetEvent exitEvent_)
		{
			PacketBuffer assembler = new PacketBuffer();
			Stack<xAstmRecordBase> parents = new Stack<xAstmRecordBase>();
			while (true)
			{
				if (exitEvent_.WaitOne(100)) { break; }
				if (m_FramesFromDevice.Count >= 1)
				{
					PacketBuffer frame = m_FramesFromDevice.Next();
					m_cb.OnCompleteMessageReceived(frame);
				}
			}
		}

		

		/// <summary>
		/// Each pass waits SleepTime first: 5000 ms when idle, 100 ms during a conversation so
		/// replies are acted on quickly. Nothing happens while the queue is empty.
		/// </summary>
		private void ToDeviceQueProc(System.Threading.ManualResetEvent exitEvent_)
		{
			int SleepTime = 5000;
			while (true)
			{
				if (exitEvent_.WaitOne(SleepTime)) { break; }
				if (!m_ToDeviceMsgQue.isEmpty)
				{
					switch (VidasLineState)
					{
						// The thread bids only from Idle, so an inbound message in progress defers
						// downloads.
						case eVidasLineState.Idle:
							//send ENQ to request the line
							PacketBuffer pb = new PacketBuffer();
							pb.Write(new byte[] { ASTM.ENQ });
							if (crlf_term["ENQ"])
							{
								pb.Write(new byte[] { ASTM.CR, ASTM.LF });
							}
							// The ENQ control character is written, and the timer bounds how long
							// EnqAck waits.
							m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), eAstmControlChar.ENQ);
							VidasLineState = eVidasLineState.EnqAck;
							SleepTime = 100;
							m_TimerBox.StartTimer(eVidasTimer.Wait4Ack);
							break;
						// Refused bid: back to Idle with the long interval before the next try.
						case eVidasLineState.EnqNak:
							VidasLineState = eVidasLineState.Idle;
							SleepTime = 5000;//don't be too much of a rude guest
							break;
						case eVidasLineState.Send:
							// Peek leaves the entry queued so a NAK or timeout can resend it.
							vmGuid.Value = m_ToDeviceMsgQue.Peek();
							foreach (string s in vmGuid.Value.Storage)
							{
								PacketBuffer pb1 = new PacketBuffer(PacketEncoding.StringEncoding.GetBytes(s), false);
								m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), Guid.Empty,pb1);
							}
							// With the count at 2 the first two NAKs resend and the third gives
							// up, so a record goes out at most three times.
							m_VidasDownloadRetry = 2;
							VidasLineState = eVidasLineState.SendAck;
							m_TimerBox.StartTimer(eVidasTimer.Wait4Ack);
							break;
						// Waits for HandleNewData or the timer to move the state on.
						case eVidasLineState.SendAck:
							break;
						case eVidasLineState.SendNak:
							if (m_VidasDownloadRetry-- <1)
							{
								m_log.Error("Vidas Nak'ed message");
								m_log.Error(vmGuid.Value.Storage[0]);
								// The order's message uid gets an error status, and the entry
								// leaves both the memory queue and the disk-backed list, so it is
								// not reloaded at start-up.
								SendStatusMessage(vmGuid.Value.xwmMessageUid, kvStatusCode.ERROR, Environment.NewLine + "Vidas Nak'ed message: " + vmGuid.Value.Storage[0],kvErrorCode.UNCLASSIFIED_ERROR,null);
								m_ToDeviceMsgQue.Remove(vmGuid.Value);
								m_RoutedMsgBuffer.Remove(vmGuid.Value);
								vmGuid.Value = null;
								SleepTime = 5000;
								VidasLineState = eVidasLineState.Idle;
								break;
							}
							foreach (string s in vmGuid.Value.Storage)
							{
								PacketBuffer pb1 = new PacketBuffer(PacketEncoding.StringEncoding.GetBytes(s), false);
								m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(),Guid.Empty, pb1);
							}
							VidasLineState = eVidasLineState.SendAck;
							m_TimerBox.StartTimer(eVidasTimer.Wait4Ack);
							break;
						case eVidasLineState.SendFinish:
							PacketBuffer pb2 = new PacketBuffer();
							pb2.Write(new byte[] { ASTM.ETX });
							if (crlf_term["ETX"])
							{
								pb2.Write(new byte[] {ASTM.CR,ASTM.LF });
							}
							pb2.Write(new byte[] { ASTM.EOT });
							if (crlf_term["EOT"])
							{
								pb2.Write(new byte[] { ASTM.CR, ASTM.LF });
							}
							m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), pb2);
							// Success is reported against the originating order and the entry
							// leaves both lists.
							SendStatusMessage(vmGuid.Value.xwmMessageUid, kvStatusCode.OK, Environment.NewLine + "Download to Vidas complete: " + vmGuid.Value.Storage[0],kvErrorCode.None,null);
							m_ToDeviceMsgQue.Remove(vmGuid.Value);
							m_RoutedMsgBuffer.Remove(vmGuid.Value);
							vmGuid.Value = null;
							SleepTime = 5000;
							VidasLineState = eVidasLineState.Idle;
							break;
					}
				}
			}
		}

		/// <summary>
		/// Fills Vidas30FieldList from a frame. Text between each RS and the following CR LF is
		/// joined with no separator, so only '|' divides fields. Pieces shorter than two
		/// characters, such as the empty one after a trailing '|', are dropped.
		/// </summary>
		private void ParseNative(PacketBuffer frame_)
		{
			string parsedNative = String.Empty;
			int gs = -1;
			PacketBuffer pb = new PacketBuffer(frame_.RawUnsafeBuffer, false);
			List<string> pbList = new List<string>();
			//vidas delineates fields with the RS value in ASTM structure
			while ((gs = (int)pb.GetPatternPosition(ASTM.RS)) > -1)//find the next RS
			{
				// Searches for CR LF from the RS position; removing through the CR LF lets the
				// next pass find the next RS.
				int pos = (int)pb.GetPatternPosition(gs, new byte[] { 13, 10 });
				parsedNative += pb.GetRangeCopyAsString(gs + 1, pos-gs-1);
				pb.RemoveRange(0, pos + 2);
			}
			//we have field names / value pairs, parse them into a dictionary
			string[] fieldPairs = parsedNative.Split('|');
			Vidas30FieldList = new List<Vidas30Fields>();
			foreach (string field in fieldPairs)
			{
				if (field.Length >= 2)
				{
					Vidas30Fields vidas30field = new Vidas30Fields();
					// Example: "pnSMITH" gives name "pn" and value "SMITH"; a bare "si" keeps an
					// empty value.
					vidas30field.fieldName = field.Substring(0, 2);
					if (field.Length > 2)
					{
						vidas30field.value = field.Substring(2);
					}
					Vidas30FieldList.Add(vidas30field);
				}
			}
		}

		public class Vidas30Fields
		{
			public string fieldName = string.Empty;
			public string value = string.Empty;
		}
		/// <summary>
		/// Rebuilt by each ParseNative call and read by getFieldValue, both on the
		/// FromDeviceQueProc thread.
		/// </summary>
		public List<Vidas30Fields> Vidas30FieldList;

		/// <summary>
		/// Returns the first field with that name, or a single space when absent, so callers can
		/// Trim or take Substring(0, 1) safely.
		/// </summary>
		private string getFieldValue(string fieldname)
		{
			Vidas30Fields vff =  Vidas30FieldList.Find((a) => a.fieldName == fieldname);
			if (vff != null)
			{
				return vff.value;
			}
			return " ";
		}

		/// <summary>
		/// Builds one record per test of every order of every patient: "mtmpr|", enabled
		/// demographics, an empty "si|", specimen "ci" and test "rt", then CR LF and VidasOrder's
		/// checksum. Example with defaults: "mtmpr|pi12345|si|ci998|rtTSH|".
		/// </summary>
		private List<PacketBuffer> Generate_Native(xAstmStorage msg)
		{
			List<PacketBuffer> pbList = new List<PacketBuffer>();
			foreach (xAstmPatient xAp in msg.Header.Patients)
			{
				foreach (xAstmOrder xAo in xAp.Orders)
				{
					foreach (xAstmTestInfo itest in xAo.f05_TestIds)
					{
						VidasOrder vo = new VidasOrder(crlf_term);

						vo.AddData("mtmpr|");
						if (download_Demographics_list["pid"])
						{
							vo.AddData("pi");
							vo.AddData(limit(xAp.f03_PracticeId,17));
							vo.AddData("|");
						}
						if (download_Demographics_list["name"])
						{
							vo.AddData("pn");
							// Last and first names are joined with no separator before limiting.
							string pname = xAp.f06_Patient.c01_LastName + xAp.f06_Patient.c02_FirstName;
							vo.AddData(limit(pname, 30));
							vo.AddData("|");
						}

						if (download_Demographics_list["dob"])
						{
							string dobfmt = m_params.ParamString("dob_format","MM/dd/yyyy");
							// An unset date of birth omits the pb field.
							if (xAp.f08_DOB != DateTime.MinValue)
							{
								vo.AddData("pb" + (xAp.f08_DOB.ToString(dobfmt) + "|"));
							}
						}
						
						if (download_Demographics_list["sex"])
						{
							vo.AddData("ps");
							// Sex values other than M, F and U leave the ps field empty.
							switch (xAp.f09_Sex)
							{
								case "M":
									vo.AddData("M");
									break;
								case "F":
									vo.AddData("F");
									break;
								case "U":
									vo.AddData("-");
									break;
							}
							vo.AddData("|");
						}
						vo.AddData("si|");
						vo.AddData("ci");
						// An overlong specimen id stops generation and returns only the records
						// built so far; later tests, orders and patients are not sent.
						if (xAo.f03_SpecimenIds[0].Trim().Length > 17)
						{
							m_log.Error("Specimen ID exceeds instrument supported length " + xAo.f03_SpecimenIds[0].Trim());
							return pbList;
						}
						vo.AddData(xAo.f03_SpecimenIds[0].Trim());
						vo.AddData("|");
						vo.AddData("rt");
						vo.AddData(itest.c04_TestCode);
						vo.AddData("|");
						vo.AddCrLf();
						vo.checkSum();
						pbList.Add(vo.OrderBuffer);
					}
				}
			}
			return pbList;
		}
		
		/// <summary>
		/// Example: a 20-character id with len 17 keeps its first 16 characters.
		/// </summary>
		private string limit(string item, int len)
		{
			string vstmp = item.Trim();
			if (vstmp.Length > len)
			{
				vstmp = vstmp.Substring(0, len - 1).Trim();
			}
			return vstmp;
		}

		/// <summary>
		/// Builds one patient, one order and one or two results from the fields: pi, pn, pb, ps,
		/// ci, rt, td with tt, qn, nc and ql. Returns null after logging if anything throws.
		/// </summary>
		private xAstmStorage Generate_xAstm(PacketBuffer frame_)
		{
			try
			{
				//set up the fields
				ParseNative(frame_);
				xAstmStorage msg = new xAstmStorage();
				xAstmHeader header = msg.Header;
				header.f12_ProcessingID = "P";
				xAstmPatient patient = new xAstmPatient(msg);
				header.Patients.Add(patient);
				patient.f03_PracticeId = getFieldValue("pi");
				patient.f06_Patient = new xAstmPatientInfo(msg);//create the patient structure
				patient.f06_Patient.c01_LastName = getFieldValue("pn");
				patient.f08_DOB = DateTime.MinValue;
				// TryParse leaves MinValue when the field is missing or unparsable.
				DateTime.TryParse(getFieldValue("pb"), out patient.f08_DOB);
				string sex = getFieldValue("ps");
				// A missing ps yields " " and so U.
				switch (sex.Substring(0, 1))
				{
					case "M":
						patient.f09_Sex = "M";
						break;
					case "F":
						patient.f09_Sex = "F";
						break;
					default:
						patient.f09_Sex = "U";
						break;
				}
				patient.f36x_PatientType = "00";//not in mtm result spec
				xAstmOrder order = new xAstmOrder(msg);
				patient.Orders.Add(order);
				order.f03_SpecimenIds.Add(getFieldValue("ci"));
				order.f05_TestIds.Add(new xAstmTestInfo(msg) { c04_TestCode = getFieldValue("rt") });
				order.f06_Priorities.Add("R");
				order.f12_ActionCode = "N";
				DateTime.TryParse(getFieldValue("td") + " " + getFieldValue("tt"), out order.f23_ResultsReportTimestamp);
				order.f26_RecordType = "F";
				// qn holds the ql field and rs holds the qn field.
				string qn = getFieldValue("ql");
				string rs = getFieldValue("qn");
				// Example: "< 12.5 mg/dL" splits into "< 12.5" and " mg/dL", trimmed to "mg/dL"
				// for units.
				string[] res = extractNumeric(rs.Trim());
				int seq = 1;
				xAstmResult result = new xAstmResult(msg);
				order.Results.Add(result);
				result.f02_SequenceNr = seq++;
				result.f03_TestIds.Add(new xAstmTestInfo(msg) { c04_TestCode = getFieldValue("rt") });
				result.f04_ResulValues.Add(res[0]);
				// Any nc other than exactly "valid", including a missing one, flags the result
				// with ">".
				if (getFieldValue("nc") != "valid")
				{
					result.f07_ResultAbnormal.Add(">");
				}
				else
				{
					result.f07_ResultAbnormal.Add(" ");
				}
				result.f05_Units = (res[1] ?? string.Empty).Trim();
				result.f09_ResultStatus = "F";
				result.f12_StartedTimestamp = order.f23_ResultsReportTimestamp;
				result.f13_CompletedTimestamp = result.f12_StartedTimestamp;


				// A non-blank ql adds a clone of the first result with the next sequence number,
				// test code rt + "-q" and ql as value.
				if (qn.Trim() != string.Empty)
				{
					//append the QN test as its own result
					xAstmResult rqn = result.Clone(msg);
					rqn.f02_SequenceNr = rqn.f02_SequenceNr + 1;
					rqn.f03_TestIds[0].c04_TestCode = getFieldValue("rt") + "-q";
					rqn.f04_ResulValues[0] = qn;
					order.Results.Add(rqn);
				}
				return msg;
			}
			catch (Exception E)
			{
				m_log.Error(E.Message);
			}
			return null;
		}

		/// <summary>
		/// Returns value and units. Leading digits, '.', '&lt;' and '&gt;' go to the value, with a
		/// space right after '&lt;' or '&gt;' kept. From the first other character the rest is
		/// units. Empty input leaves both null.
		/// </summary>
		private string[] extractNumeric(string result_)
		{
			string[] rs = new string[2];
			if (result_.Length == 0)
			{
				return rs;
			}

			for (int i = 0; i < result_.Length; i++)
			{
				string a = result_.Substring(i, 1);
				if (a == "<" || (a == ">"))
				{
					rs[0] += a;
					if (i != result_.Length - 1)
					{
						if (result_.Substring(i + 1, 1) == " ")
						{
							rs[0] += result_.Substring(i + 1, 1);
							i++;
							continue;
						}
					}
					continue;
				}
				if (!isNumChr(a))
				{
					rs[1] = result_.Substring(i, result_.Length - i);
					break;
				}
				else
				{
					rs[0] += a;
				}
			}
			return rs;
		}

		/// <summary>
		/// A sign or exponent character is not numeric here and starts the units.
		/// </summary>
		bool isNumChr(string chr)
		{
			switch (chr)
			{
				case "1":
				case "2":
				case "3":
				case "4":
				case "5":
				case "6":
				case "7":
				case "8":
				case "9":
				case "0":
				case ".":
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Sums every packet not starting with STX plus a trailing GS, mod 256, and appends a
		/// packet of GS and the sum as two uppercase hex digits, so 58 becomes "3A".
		/// </summary>
		public void checksum(List<PacketBuffer> pb_)
		{
			PacketBuffer cs = new PacketBuffer();
			foreach (PacketBuffer p in pb_)
			{
				if (p.PeekByte() != ASTM.STX)
				{
					cs.Write(p.ReadBytes(p.Length));
				}
			}
			cs.Write(new byte[] { ASTM.GS });
			byte ChkSum = xAstmUtil.ChecksumMod256(cs.RawUnsafeBuffer, 0, cs.Length);
			PacketBuffer ms = new PacketBuffer();
			ms.Write(new byte[] { ASTM.GS });
			ms.WriteString(ChkSum.ToString("X2"));
			pb_.Add(ms);
		}

		/// <summary>
		/// Starts Idle, then requeues persisted entries of this queue type so unfinished downloads
		/// are retried.
		/// </summary>
		protected override void InitializeTranslator()
		{
			initialize(this, this, MaxDownloadRetryCount, m_params);
			VidasLineState = eVidasLineState.Idle;
			m_RoutedMsgBuffer.ReadFromDisk();
			List<Vidas30QueueEntry> toDevList = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(Vidas30QueueEntry).AssemblyQualifiedName);
			Log.Debug1("Preparing " + toDevList.Count + " que entries for Host Results");
			foreach (Vidas30QueueEntry m in toDevList)
			{
				m_ToDeviceMsgQue.Add(m);//re-que'd for retry
			}
			vmGuid.Value = null;
		}

		protected override void DestroyTranslator()
		{
			destroy();
		}

		/// <summary>
		/// Dynamic dispatch selects the HandleMessage overload for the message's runtime type; a
		/// type with no matching overload throws a binder exception.
		/// </summary>
		public override void ReceiveMessage(xmIMessage xm_)
		{
			HandleMessage((dynamic)xm_);
		}

		private void HandleMessage(xmRun xm_)
		{
			ConnectToResource();
		}

		private void HandleMessage(xmDeviceInfoReq xm_)
		{
			xmDeviceInfoAvailable xmda = new xmDeviceInfoAvailable(ModuleUid);
			xmda.DevInfo = new DeviceInfo()
			{
				DeviceUid = ModuleUid,
				DeviceType = kvDeviceType.SMART,
				DeviceName = ModuleName,
				DeviceDesc = m_module.description
			};
			PostToParent(xmda);
		}

		private DiskBackedSyncList<Vidas30QueueEntry> m_RoutedMsgBuffer;//this is the master buffer (persistent) backing the que for the controller

		/// <summary>
		/// Only xwmOrder payloads are handled. Each generated record becomes its own entry carrying
		/// the order's message uid for status reports.
		/// </summary>
		private void HandleMessage(xmRoutedWireMessage xm_)
		{
			if (xm_.xwmMessage is xwmOrder)
			{
				xwmOrder od = xm_.xwmMessage as xwmOrder;
				PacketBuffer pb = new PacketBuffer(od.BinaryBlob,false);
				xAstmStorage ast = new xAstmStorage();
				if (!ast.Deserialize(pb))
				{
					m_log.Error("Unable to deserilize ASTM from " + od.GetType() + ", " + od.MessageUid);
					return;
				}
				var g = Generate_Native(ast);//generate Vidas native  protocol
				foreach (PacketBuffer p in g)
				{
					//save the message in the buffer in case we need to resend it
					List<string> x = new List<string>();
					x.Add(p.GetRangeCopyAsString(0, p.Length));
					Vidas30QueueEntry m = new Vidas30QueueEntry()
					{
						MessageUid = Guid.NewGuid(),
						xwmMessageUid = od.MessageUid,
						ContainerXwmType = typeof(Vidas30QueueEntry).AssemblyQualifiedName,
						Storage = x
					};
					// Added to the disk-backed list before the memory queue, so it survives a
					// restart.
					m_RoutedMsgBuffer.Add(m);
					m_ToDeviceMsgQue.Add(m);
				}
			}
		}
	}
}
