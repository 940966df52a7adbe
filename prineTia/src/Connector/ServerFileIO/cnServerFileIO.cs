/*
 * The ServerFileIO connector: folders as the transport, with the params of 012's
 * xServerFileIOParamsWidget. Once its translator opens the resource it looks in file_unc every
 * polling_period seconds (-1: never) for files named file_name.file_ext ('*' matches any), hands
 * each file's bytes to the translator as one xmDataAvailable and deletes the file. The bytes are
 * wrapped in VT ... FS CR, as the HL7 translators read them, unless file_vtfs is True (the file
 * has its own, or is no HL7). What the translator writes becomes a file in fileout_unc named
 * fileout_name.fileout_ext ('*': yyMMddHHmmssff and txt), wrapped in VT ... FS CR when
 * fileout_vtfs is True.
 */
using System;
using System.IO;
using System.Threading;
using prineTia.Framework;

namespace prineTia.Connector.ServerFileIO
{
	public class cnServerFileIO : xConnectorBase
	{
		private Guid m_ResourceUid = Guid.Empty;
		private ThreadProcImpl m_PollThread;
		private bool m_fFolderFailed;

		public cnServerFileIO(xModule module_, xParamDictionary params_, IPluginActivator activator_)
			: base(module_, params_, activator_)
		{
		}

		protected override void DestroyConnector()
		{
			StopPolling();
		}

		public override void ReceiveMessage(xmIMessage xm_)
		{
			HandleMessage((dynamic)xm_);
		}

		private void HandleMessage(xmOpenResource xm_)
		{
			if (m_ResourceUid == Guid.Empty)
			{
				Guid resourceUid = m_ResourceUid = Guid.NewGuid();
				int period = m_params.ParamInt("polling_period", "5");
				if (period > 0)
					m_PollThread = ThreadProcImpl.CreateThread(ModuleName + "-poll", (exit_) => PollProc(exit_, resourceUid, period));
			}
			PostToParent(new xmResourceOpen(ModuleUid, m_ResourceUid));
		}

		private void HandleMessage(xmCloseResource xm_)
		{
			if (xm_.ResourceUid != m_ResourceUid || m_ResourceUid == Guid.Empty)
				return;
			StopPolling();
			PostToParent(new xmResourceClosed(ModuleUid, xm_.ResourceUid));
		}

		private void HandleMessage(xmWriteData xm_)
		{
			string name = m_params.ParamString("fileout_name", "*");
			string ext = m_params.ParamString("fileout_ext", "*");
			if (name == "*")
				name = DateTime.Now.ToString("yyMMddHHmmssff");
			if (ext == "*")
				ext = "txt";
			byte[] data = xm_.Data.GetRangeCopy(0, xm_.Data.Length);
			try
			{
				string file = Path.Combine(m_params.ParamString("fileout_unc"), name + "." + ext);
				File.WriteAllBytes(file, m_params.ParamBool("fileout_vtfs", "False") ? Frame(data) : data);
				m_log.Info("Wrote {0} ({1} bytes)", file, data.Length);
			}
			catch (Exception ex)
			{
				PostToParent(new xmTransportError(ModuleUid, m_ResourceUid, "Write failed: " + ex.Message, eTransportError.IoError));
				return;
			}
			if (xm_.PacketUid != Guid.Empty)
				PostToParent(new xmPacketSent(ModuleUid, m_ResourceUid, xm_.PacketUid));
		}

		private void PollProc(ManualResetEvent exitEvent_, Guid resourceUid_, int periodSeconds_)
		{
			do
			{
				PollFolder(resourceUid_);
			}
			while (!exitEvent_.WaitOne(periodSeconds_ * 1000));
		}

		/// <summary>
		/// Hands every matching file to the translator, oldest name first. A file that cannot be
		/// read and deleted yet (still being written) is left for the next poll; a folder that
		/// cannot be read is reported once until it can be read again.
		/// </summary>
		private void PollFolder(Guid resourceUid_)
		{
			string[] files;
			try
			{
				string pattern = m_params.ParamString("file_name", "*") + "." + m_params.ParamString("file_ext", "*");
				files = Directory.GetFiles(m_params.ParamString("file_unc"), pattern);
				m_fFolderFailed = false;
			}
			catch (Exception ex)
			{
				if (!m_fFolderFailed)
				{
					m_fFolderFailed = true;
					m_log.Error("Unable to read the input folder: " + ex.Message);
					PostToParent(new xmTransportError(ModuleUid, resourceUid_, "Unable to read the input folder: " + ex.Message,
						ex is DirectoryNotFoundException ? eTransportError.PathNotFound : eTransportError.IoError));
				}
				return;
			}
			Array.Sort(files, StringComparer.Ordinal);
			foreach (string file in files)
			{
				byte[] data;
				try
				{
					data = File.ReadAllBytes(file);
					File.Delete(file);
				}
				catch (Exception ex)
				{
					m_log.Warning("Unable to take {0} now: {1}", file, ex.Message);
					continue;
				}
				m_log.Info("Read {0} ({1} bytes)", file, data.Length);
				if (!m_params.ParamBool("file_vtfs", "False"))
					data = Frame(data);
				PostToParent(new xmDataAvailable(ModuleUid, resourceUid_, Guid.Empty, data, data.Length));
			}
		}

		private static byte[] Frame(byte[] data_)
		{
			var pb = new PacketBuffer();
			pb.Write(eAstmControlChar.VT).Write(data_).Write(eAstmControlChar.FS).Write(eAstmControlChar.CR);
			return pb.GetRangeCopy(0, pb.Length);
		}

		private void StopPolling()
		{
			m_ResourceUid = Guid.Empty;
			if (m_PollThread == null)
				return;
			m_PollThread.Stop();
			m_PollThread.WaitForExit(5000);
			m_PollThread = null;
		}
	}
}
