using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using DataTech.FaxManJr;
using System.IO;

using prineTia.Connector.ClientFax.FaxManJrProxy;
using prineTia.Framework;

namespace prineTia.Connector.ClientFax.FaxManJrProxy
{
	class FaxManJrProxy : IRpcServerCallback
	{
		private ILogger m_log;
		private CommandLineOptions m_opts;
		private ClientFaxParams m_faxParams;
		private xRpcApi m_rpcSvr;
		private ThreadProcImpl m_FaxQueThread;
		private volatile eLinkState m_LinkState;

		private Modems m_modems = new Modems();

		private List<FaxDevice> m_faxDevices = new List<FaxDevice>();

		protected eLinkState LinkState
		{
			get
			{
				return this.m_LinkState;
			}
			set
			{
				this.m_LinkState = value;
				this.m_log.Debug2(String.Format("LinkState transition: eLinkState.{0}", this.m_LinkState));
			}
		}

		private GhostScriptSettings m_faxGhostScriptSettings = new GhostScriptSettings()
		{
			// The 'tiffg3' device just works
			Device = GhostScriptDevices.tiffg3,
			Resolution = new System.Drawing.Size(196, 196),
			PageSize = new GhostScriptPageSize() { Native = GhostScriptPageSizes.letter },
			// These paremeters are optional for tiffg3, but the g3 standard mandates loose 2-d encoding,
			// or 2-d encoding with 1/200mm rows (not dots). We'll keep things simple.
			FillOrder = GhostScriptFillOrder.Two,
			// 8.5x11, 1/200dpi, adding 1mm of margin on 1/2.5mm/row
			TiffDimensions = new System.Drawing.Size(1666, 2156)
		};

		private void FaxQueProc(ManualResetEvent exitEvent_)
		{
			m_log.Debug4("FaxQueProc(): started");

			// 5 seconds * 17280 => poll delete db every 24hrs
			uint delDbInterval = 17280;
			uint delDbIntervalCounter = delDbInterval;

			const int InterAttemptWaitMS = 5000; // five seconds

			while (true)
			{
				// Wait for next iteration
				if (exitEvent_.WaitOne(InterAttemptWaitMS))
				{
					m_log.Debug("FaxQueProc: exit event");
					break;
				}

				// If the parent hasn't sent us a 'Hello' yet, keep waiting.
				if (null == m_faxParams)
					continue;

				// Do we have a modem that'll fax?
				if (!TryCreateModemPoolIfRequired())
					continue;

				// Time to cleanut the table?
				if (++delDbIntervalCounter >= delDbInterval)
				{
					delDbIntervalCounter = 0;
					xFaxQueueTable.CleanupTable(m_faxParams.max_age_failures);
				}

				// Are we allowed to send a fax right now?
				if (eLinkState.Established != this.LinkState)	
					continue; // We're not

				// Acquire a device
				var fd = this.m_faxDevices.AcquireDevice(m_log);
				if (null == fd)
					continue;

				// Try to send next fax
				TrySendFax(fd);
			}
		}

		/// <summary>
		/// Must not block
		/// </summary>
		private void TrySendFax(FaxDevice fd_)
		{
			// Re-check LinkState here
			if (eLinkState.Established != this.LinkState)
				return;

			try
			{
				// Grab next fax document from queue
				if (null == fd_.context)
				{
					// CreateFaxContext will return false if no item to pick up in queue
					if (!CreateFaxContext(fd_))
					{
						return;
					}
				}

				// Update retry count
				fd_.context.retry_count++;

				Fax fax = new Fax();
				fax.FaxFiles.Add(fd_.context.fmf);
				fax.FaxNumber = fd_.context.phone_number;
				fax.UserData = fd_.context.message_uid_str;

				// Send! (this function call does not block)
				fd_.faxing.Send(fax);

				// Tell parent we started
				this.RpcPostToParent(new xwmRpcRequest()
				{
					RequestCode = kvRequestCode.FaxOperation,
					StatusCode = kvStatusCode.Processing,
					Message = "Fax transmission started",
					Params =
					{
						{ "message_uid", fd_.context.message_uid.ToString() },
						{ "phone_number", fd_.context.phone_number },
						{ "retry_count", fd_.context.retry_count.ToString() },
					}
				});
			}
			catch (Exception e)
			{
				m_log.Error("Exception: " + e.Message + "\n" + e.StackTrace + "\n");

				// No context yet: the queue lookup itself failed, so there is no fax to report on
				if (null != fd_.context)
				{
					// Reflect status back in DB
					xFaxQueueTable.Update(new { message_uid = fd_.context.message_uid, status_code = kvStatusCode.Error, status_message = "Exception: " + e.Message, modified = DateTime.Now });

					// Post to parent connector
					this.RpcPostToParent(new xwmRpcRequest()
					{
						RequestCode = kvRequestCode.FaxOperation,
						StatusCode = kvStatusCode.Error,
						ErrorCode = kvErrorCode.Exception,
						Message = e.Message,
						Params =
						{
							{ "message_uid", fd_.context.message_uid.ToString() },
							{ "phone_number", fd_.context.phone_number },
						}
					});
				}

				// keep processing
				fd_.faxing.CancelFax();

				// Delete context data
				this.ReleaseDevice(fd_);
			}
		}

		/// <summary>
		/// Builds fax context (fmf, tiff, pdf) returns false if no data in queue
		/// </summary>
		private bool CreateFaxContext(FaxDevice fd_)
		{
			// Pop work from queue
			xFaxQueueTable fqi = xFaxQueueTable.Next(kvStatusCode.New, this.m_faxDevices.GetBusyNumbers());
			if (null == fqi)
			{
				return false;
			}

			// Set context
			fd_.context = new FaxContext()
			{
				message_uid = fqi.message_uid,
				message_uid_str = fqi.message_uid.ToString(),
				phone_number = fqi.phone_number,
				pdf = Path.Combine(this.m_opts.AppTempDir, String.Format("{0}.pdf", fqi.message_uid)),
				tiff = Path.Combine(this.m_opts.AppTempDir, String.Format("{0}.tiff", fqi.message_uid)),
				fmf = Path.Combine(this.m_opts.AppTempDir, String.Format("{0}.fmf", fqi.message_uid)),
			};

			// generate a .pdf
			m_log.Debug4(String.Format("Picked: {0}, {1}, {2}", fd_.faxing.Modem.Port, fqi.priority, fqi.message_uid));

			m_log.Debug4("Writing .pdf ...");
			{
				File.WriteAllBytes(fd_.context.pdf, fqi.blob);

				// Check for valid pdf header
				byte[] PdfHeader = Encoding.ASCII.GetBytes("%PDF-");
				for (int i = 0; i < PdfHeader.Length; i++)
				{
					if (fqi.blob[i] != PdfHeader[i])
					{
						string fail = String.Format(
							"'{0}': Not a PDF file!\r\nValue of 'keep_temp_files' is {1}. When set to 'true',\r\noffending pseudo-pdf will be left here: {2}",
						   fqi.document_name, 
						   m_faxParams.keep_temp_files,
						   fd_.context.pdf
						);
						m_log.Error(fail);
						throw new Exception(fail);
					}
				}
			}

			// generate a .tiff
			m_log.Debug4("Generating .tiff ...");
			{
				GhostScript.GenerateOutput(fd_.context.pdf, fd_.context.tiff, this.m_faxGhostScriptSettings, m_log);
				this.TryRemoveFile(fd_.context.pdf);
			}

			// generate a .fmf
			m_log.Debug4("Generating .fmf ...");
			{
				fd_.faxing.ImportFiles(fd_.context.tiff, fd_.context.fmf);
				this.TryRemoveFile(fd_.context.tiff);
			}

			// Leave .fmf for possible retries, will delete on 'FaxCompletionStatus' event

			return true;
		}

		#region TFaxEvents

		private bool FindDevice(FaxEventArgs args_, out Fax fax_, out FaxDevice fd_, [System.Runtime.CompilerServices.CallerMemberName] string faxEventName_ = "")
		{
			fax_ = args_.Fax;
			var uid_str = fax_.UserData;

			fd_ = this.m_faxDevices.FirstOrDefault(itm => itm.context?.message_uid_str == uid_str);
			if (null == fd_)
			{
				this.m_log.Error("Received " + faxEventName_ + " event for a non-existent context: " + uid_str);
				return false;
			}

			return true;
		}

		private void Fax_Status(object sender_, FaxEventArgs args_)
		{
			Fax fax;
			FaxDevice fd;
			if (!FindDevice(args_, out fax, out fd))
				return;

			switch (fax.FaxStatus)
			{
				case DataTech.FaxManJr.FaxStatus.FaxSending:
					{
						// Transition to Processing (InQueue -> Processing)
						xFaxQueueTable.Update(new { message_uid = fd.context.message_uid, status_code = kvStatusCode.Processing, modified = DateTime.Now });

						break;
					}

				case DataTech.FaxManJr.FaxStatus.PageXmitBeg:
					{
						// Tell queue about page status
						string msg = "Sending page " + (++fd.context.currentPage).ToString();
						xFaxQueueTable.Update(new { message_uid = fd.context.message_uid, status_code = kvStatusCode.Processing, status_message = msg, modified = DateTime.Now });

						// Tell parent connector about page progress
						this.RpcPostToParent(new xwmRpcRequest()
						{
							RequestCode = kvRequestCode.FaxOperation,
							StatusCode = kvStatusCode.Processing,
							Message = msg,
							Params =
							{
								{ "message_uid", fd.context.message_uid.ToString() },
								{ "phone_number", fd.context.phone_number },
								{ "retry_count", fd.context.retry_count.ToString() },
							}
						});

						break;
					}

				case DataTech.FaxManJr.FaxStatus.PageXmitDone:
					{
						// Tell queue about progress
						string msg = String.Format("Sent {0} page(s)", fd.context.currentPage);
						xFaxQueueTable.Update(new { message_uid = fd.context.message_uid, status_code = kvStatusCode.Processing, status_message = msg, modified = DateTime.Now });

						// Tell parent connector
						this.RpcPostToParent(new xwmRpcRequest()
						{
							RequestCode = kvRequestCode.FaxOperation,
							StatusCode = kvStatusCode.Processing,
							Message = msg,
							Params =
							{
								{ "message_uid", fd.context.message_uid.ToString() },
								{ "phone_number", fd.context.phone_number },
								{ "retry_count", fd.context.retry_count.ToString() },
							}
						});

						break;
					}
			}

			m_log.Debug3(String.Format("Fax status: {0}, {1}", fax.FaxStatus, fd.context.message_uid_str));
		}

		private void Fax_NegotiatedParams(object sender_, FaxEventArgs args_)
		{
			Fax fax;
			FaxDevice fd;
			if (!FindDevice(args_, out fax, out fd))
				return;

			// Example:
			// 33600/Fine, Remote ID:

			string statusStr = String.Format("{0}/{1}, Remote ID: {2}", fax.Speed, fax.FaxResolution, fax.RemoteID.Trim());

			// Update db status and timestamp check
			xFaxQueueTable.Update(new { message_uid = fd.context.message_uid, status_message = statusStr, modified = DateTime.Now });

			// Tell parent connector
			this.RpcPostToParent(new xwmRpcRequest()
			{
				RequestCode = kvRequestCode.FaxOperation,
				StatusCode = kvStatusCode.Processing,
				Message = statusStr,
				Params =
				{
					{ "message_uid", fd.context.message_uid.ToString() },
					{ "phone_number", fd.context.phone_number },
					{ "retry_count", fd.context.retry_count.ToString() },
					{ "negotiated_speed", fax.Speed.ToString() },
					{ "fax_resolution", fax.FaxResolution.ToString() },
					{ "remote_id", fax.RemoteID.Trim() },
				}
			});

			m_log.Debug3("Fax negotiated: " + statusStr + ", " + fd.context.message_uid_str);
		}

		private void Fax_CompletionStatus(object sender_, FaxEventArgs args_)
		{
			Fax fax;
			FaxDevice fd;
			if (!FindDevice(args_, out fax, out fd))
				return;

			///////////////////////
			// Successful fax

			if (fax.FaxError == FaxError.FaxOK)
			{
				// Always log status (why not)
				m_log.Debug3(String.Format("Fax complete: {0}, {1}, {2}", fax.FaxStatus, fax.GeneralError, fd.context.message_uid_str));

				// Transition DB status from processing to success
				xFaxQueueTable.Update(new { message_uid = fd.context.message_uid, status_code = kvStatusCode.Success, modified = DateTime.Now });

				// Tell parent connector that we succeeded
				this.RpcPostToParent(new xwmRpcRequest()
				{
					RequestCode = kvRequestCode.FaxOperation,
					StatusCode = kvStatusCode.Success,
					Message = "Fax sent",
					Params =
					{
						{ "message_uid", fd.context.message_uid.ToString() },
						{ "phone_number", fd.context.phone_number },
					}
				});

				// Delete record
				xFaxQueueTable.Delete(fd.context.message_uid);

				// Delete context data
				this.ReleaseDevice(fd);

				return;
			}

			///////////////////////
			// Errored fax

			string err = fax.FaxErrorString + " (" + fax.FaxError + "/" + fax.GeneralError + ")";

			// exhausted retries?
			if (fd.context.retry_count >= this.m_faxParams.retry_count)
			{
				m_log.Debug3(String.Format("Fax retries exhausted: {0}, {1}, {2}", fax.FaxStatus, fax.GeneralError, fd.context.message_uid_str));

				// Reflect status back in DB
				xFaxQueueTable.Update(new { message_uid = fd.context.message_uid, status_code = kvStatusCode.Failure, status_message = "Error(s): " + err, modified = DateTime.Now });

				// Post to parent connector task
				this.RpcPostToParent(new xwmRpcRequest()
				{
					RequestCode = kvRequestCode.FaxOperation,
					StatusCode = kvStatusCode.Error,
					ErrorCode = kvErrorCode.FaxSpecific,
					Message = err,
					Params =
					{
						{ "message_uid", fd.context.message_uid.ToString() },
						{ "phone_number", fd.context.phone_number },
						{ "retry_count", fd.context.retry_count.ToString() },
						{ "retry_max", this.m_faxParams.retry_count.ToString() },
						// experimental fields: 
						{ "fax_status", fax.FaxStatus.ToString() },
						{ "fax_error", fax.FaxError.ToString() },
						{ "fax_error_string", fax.FaxErrorString },
						{ "fax_general_error", fax.GeneralError.ToString() },
					}
				});

				// Delete context data
				this.ReleaseDevice(fd);

				return;
			}

			///////////////////////
			// Retrying

			m_log.Debug3("Fax retrying message: " + fd.context.message_uid_str);

			// Reflect status back in DB
			xFaxQueueTable.Update(new { message_uid = fd.context.message_uid, status_code = kvStatusCode.Retry, status_message = String.Format("Retrying {0}/{1} due to error(s): ", fd.context.retry_count, this.m_faxParams.retry_count) + err, modified = DateTime.Now });

			// Post to parent
			this.RpcPostToParent(new xwmRpcRequest()
			{
				RequestCode = kvRequestCode.FaxOperation,
				StatusCode = kvStatusCode.Retry,
				ErrorCode = kvErrorCode.FaxSpecific,
				Message = err,
				Params =
				{
					{ "message_uid", fd.context.message_uid.ToString() },
					{ "phone_number", fd.context.phone_number },
					{ "retry_count", fd.context.retry_count.ToString() },
					{ "retry_max", this.m_faxParams.retry_count.ToString() },
					// experimental fields: 
					{ "fax_status", fax.FaxStatus.ToString() },
					{ "fax_error", fax.FaxError.ToString() },
					{ "fax_error_string", fax.FaxErrorString },
					{ "fax_general_error", fax.GeneralError.ToString() },
				}
			});

			// Retry this context
			this.TrySendFax(fd);

			return;
		}

		private void Fax_SetStartTime(object sendee_, FaxEventArgs args_)
		{
			Fax fax;
			FaxDevice fd;
			if (!FindDevice(args_, out fax, out fd))
				return;

			// Debug
			var statusStr = "Fax start: " + fax.SentDateTime.ToString();
			m_log.Debug3(statusStr);

			// Tell parent connector
			this.RpcPostToParent(new xwmRpcRequest()
			{
				RequestCode = kvRequestCode.FaxOperation,
				StatusCode = kvStatusCode.Processing,
				Message = statusStr,
				Params =
				{
					{ "message_uid", fd.context.message_uid.ToString() },
					{ "phone_number", fd.context.phone_number },
					{ "retry_count", fd.context.retry_count.ToString() },
					// experimental fields: 
					{ "event", "start" },
					{ "timestamp", fax.SentDateTime.ToString() },
				}
			});
		}

		private void Fax_SetEndTime(object sendee_, FaxEventArgs args_)
		{
			Fax fax;
			FaxDevice fd;
			if (!FindDevice(args_, out fax, out fd))
				return;

			// Debug
			string msg = string.Format("Fax end: {0}, {1}s", fax.SentDateTime.ToString(), fax.Duration);
			m_log.Debug3(msg);

			// Tell parent connector
			this.RpcPostToParent(new xwmRpcRequest()
			{
				RequestCode = kvRequestCode.FaxOperation,
				StatusCode = kvStatusCode.Processing,
				Message = msg,
				Params =
				{
					{ "message_uid", fd.context.message_uid.ToString() },
					{ "phone_number", fd.context.phone_number },
					{ "retry_count", fd.context.retry_count.ToString() },
					// experimental fields: 
					{ "event", "end" },
					{ "timestamp", fax.SentDateTime.ToString() },
					{ "duration", fax.Duration.ToString() },
				}
			});
		}

		#endregion

		#region Rpc

		xWireMessageBase IRpcServerCallback.OnMessage(xWireMessageBase xwm_)
		{
			return this.HandleRpcMessage(xwm_ as dynamic);
		}

		private xWireMessageBase HandleRpcMessage(object xwm_)
		{
			return new xwmRpcResponse()
			{
				StatusCode = kvStatusCode.Error,
				ErrorCode = kvErrorCode.BadMessage,
				Message = "Unknown RPC message: " + xwm_.GetType().Name
			};
		}

		private xWireMessageBase HandleRpcMessage(xwmRpcRequest req_)
		{
			switch (req_.RequestCode)
			{
				case kvRequestCode.OpenResource:
					{
						this.m_faxParams = new ClientFaxParams(req_.Params);

						// Create fax-queue loop thread
						this.m_FaxQueThread =
							ThreadProcImpl.CreateThread(this.FaxQueProc);

						// Now that we have initted, allow queue processing to occur
						this.LinkState = eLinkState.Established;

						return new xwmRpcResponse(kvStatusCode.Success, kvErrorCode.Success);
					}

				case kvRequestCode.CloseResource:
					{
						// Stop queue processing immediately
						this.LinkState = eLinkState.Disconnected;

						// Cancel all
						this.m_faxDevices.CancelAllFaxes(m_log);

						return new xwmRpcResponse(kvStatusCode.Success, kvErrorCode.Success);
					}

				default:
					{
						return new xwmRpcResponse()
						{
							StatusCode = kvStatusCode.Error,
							ErrorCode = kvErrorCode.BadMessage,
							Message = "Unknown RPC request: kvRequestCode." + req_.RequestCode.ToString()
						};
					}
			}
		}

		/// <summary>
		/// Fire and forget. 
		/// 
		/// Rpc errors are not handled, only caught and logged!
		/// </summary>
		private void RpcPostToParent(xWireMessageBase xwm_)
		{
			Task.Run(() =>
			{
				try
				{
					this.m_rpcSvr.CallServer(this.m_opts.CnRpcServerUid, xwm_);
				}
				catch (Exception e)
				{
					m_log.Error("Unable to complete RPC call from FaxManJr Proxy: " + e.Message);
				}
				return;
			});
		}

		// unused
		private xWireMessageBase RpcSendToParent(xWireMessageBase xwm_)
		{
			return this.m_rpcSvr.CallServer(this.m_opts.CnRpcServerUid, xwm_);
		}

		#endregion

		public FaxManJrProxy(ILogger log_, CommandLineOptions opts_)
		{
			this.m_log = log_;
			this.m_opts = opts_;

			xFaxQueueTable.DbFilenameProvider = () => this.m_opts.FaxQueueDbPath;
		}

		public void Destroy()
		{
			this.LinkState = eLinkState.ShuttingDown;

			// cancel any active faxes
			this.m_faxDevices.CancelAllFaxes(m_log);

			// shutdown queue processing thread
			m_FaxQueThread?.Stop();

			// Wait for the queue thread to exit
			m_FaxQueThread?.WaitForExit(Timeout.Infinite);

			// Stop and destroy control server
			m_rpcSvr?.Destroy();
		}

		public void Run()
		{
			// Create RPC server+callback
			// Note: CallBack calls will likely be before the object returns
			this.m_rpcSvr = new xRpcApi(this, this.m_log, Guid.NewGuid());
			this.m_rpcSvr.StartListening();
			m_log.Debug3("RPC server listening");

			m_log.Debug("Proxy RPC server UID {0}", this.m_rpcSvr.AcceptUid);


			// Say 'Hello' to our connector and wait for its response
			m_log.Debug("Saying Hello to CN {0}", this.m_opts.CnRpcServerUid);

			var resp = this.m_rpcSvr.CallServer(this.m_opts.CnRpcServerUid, new xwmRpcRequest()
			{
				SendingEntityUid = this.m_rpcSvr.AcceptUid,
				RequestCode = kvRequestCode.Hello
			}) as xwmRpcResponse;
			if (null == resp)
				throw new Exception("RPC Server did not respond with valid message");
			if (resp.StatusCode != kvStatusCode.Success)
				throw new Exception("RPC Server returned failure in response to RpcHello: " + resp.Message);
			
			// Ding!
			m_log.Debug("RPC client connected to prineTia side of FaxManJr Proxy");

			// Remove all .fmf files associated with us
			this.RemoveStaleFmf();
		}

		/// <summary>
		/// False until modem pool is created.
		/// </summary>
		private bool TryCreateModemPoolIfRequired()
		{
			// Modems already created
			if (!m_faxDevices.IsEmpty())
				return true;

			// Create StringBuilder to avoid noise
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("Searching for fax-modems");

			// Create modems
			m_modems.AutoDetect();

			// Process modems
			foreach (DataTech.FaxManJr.Modem modem in this.m_modems)
			{
				sb.Append("\t").AppendLine(modem.ToString());

				if (m_faxParams.fax_init != string.Empty)
				{
					sb.Append("\t").AppendLine("Setting Init to '" + m_faxParams.fax_init + "'");
					modem.Init = m_faxParams.fax_init;
				}

				if (m_faxParams.fax_class != eFaxClass.ClassNotSet)
				{
					sb.Append("\t").AppendLine($"Setting FaxClass to {m_faxParams.fax_class}");
					modem.FaxClass = m_faxParams.fax_class;
				}

				var fd = new FaxDevice(new Faxing(), modem);
				fd.faxing.FaxStatus += this.Fax_Status;
				fd.faxing.FaxNegotiatedParameters += this.Fax_NegotiatedParams;
				fd.faxing.FaxCompletionStatus += this.Fax_CompletionStatus;
				fd.faxing.FaxSetStartTime += this.Fax_SetStartTime;
				fd.faxing.FaxSetEndTime += this.Fax_SetEndTime;

				this.m_faxDevices.Add(fd);
			}

			if (this.m_faxDevices.IsEmpty())
			{
				sb.AppendLine("\tNo modems available");
			}

			m_log.Info(sb.ToString());

			// Something wrong with modem pool
			if (this.m_faxDevices.IsEmpty())
			{
				this.RpcPostToParent(new xwmRpcRequest()
				{
					RequestCode = kvRequestCode.FaxOperation,
					StatusCode = kvStatusCode.Error,
					ErrorCode = kvErrorCode.BadDevice,
					Message = "No fax modems found"
				});
			}

			return !this.m_faxDevices.IsEmpty();
		}

		private void RemoveStaleFmf()
		{
			StringBuilder sb = new StringBuilder("Cleaned up stale .fmf files:\n", 1024);
			var files = Directory.GetFiles(this.m_opts.AppTempDir, "*.fmf");

			foreach (var file in files)
			{
				try
				{
					sb.Append("\t").AppendLine(file);
					File.Delete(file);
				}
				catch (Exception e)
				{
					m_log.Warning("Unable to delete stale .fmf '" + file + "': " + e.Message);
				}
			}

			if (files.Length != 0)
			{
				m_log.Info(sb.ToString());
			}
		}

		private void TryRemoveFile(string fileName_)
		{
			if (this.m_faxParams.keep_temp_files)
			{
				this.m_log.Info("keep_temp_files is 'true', leaving '" + fileName_ + "' in place");
				return;
			}

			try
			{
				if (String.IsNullOrEmpty(fileName_))
					return;

				this.m_log.Debug4("Removing " + fileName_);
				File.Delete(fileName_);
			}
			catch (Exception e)
			{
				this.m_log.Warning("Unable to remove temporary file " + fileName_ + ": " + e.Message);
			}

			return;
		}

		private void ReleaseDevice(FaxDevice fd_)
		{
			if (null == fd_.context)
				return;

			this.TryRemoveFile(fd_.context.pdf);
			this.TryRemoveFile(fd_.context.tiff);
			this.TryRemoveFile(fd_.context.fmf);

			fd_.context = null;
		}
	}
}
