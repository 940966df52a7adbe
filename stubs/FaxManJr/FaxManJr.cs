/*
 * Stand-in for the FaxMan Jr fax-modem library the fax proxy (067 FaxManJrProxy) drives. There
 * are no modems here: Modems.AutoDetect finds FAXMANJR_MODEMS of them (default 1); Faxing.Send
 * "transmits" a fax by copying its file to the folder FAXMANJR_OUT (default <temp>/faxmanjr-sent)
 * as <number>-<user data>.tif, raising the events a real transmission raises, and fails with a
 * fax error when FAXMANJR_FAIL is "true".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace DataTech.FaxManJr
{
	public enum FaxStatus
	{
		FaxSending,
		PageXmitBeg,
		PageXmitDone,
	}

	public enum FaxError
	{
		FaxOK,
		FaxNoCarrier,
	}

	public enum DeviceStatuses
	{
		Idle,
		Dialing,
		Sending,
		Receiving,
	}

	public class Modem
	{
		public string Port { get; }
		public string Init { get; set; }
		public Enum FaxClass { get; set; }

		public Modem(string port_)
		{
			Port = port_;
		}

		public override string ToString() => "Fax modem on " + Port;
	}

	public class Modems : IEnumerable<Modem>
	{
		private readonly List<Modem> m_modems = new List<Modem>();

		public void AutoDetect()
		{
			m_modems.Clear();
			int count = int.Parse(Environment.GetEnvironmentVariable("FAXMANJR_MODEMS") ?? "1");
			for (int i = 0; i < count; i++)
				m_modems.Add(new Modem("ttyS" + i));
		}

		public IEnumerator<Modem> GetEnumerator() => m_modems.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => m_modems.GetEnumerator();
	}

	public class Fax
	{
		public List<string> FaxFiles { get; } = new List<string>();
		public string FaxNumber { get; set; }
		public string UserData { get; set; }
		public FaxStatus FaxStatus { get; set; }
		public int Speed { get; set; }
		public string FaxResolution { get; set; }
		public string RemoteID { get; set; } = string.Empty;
		public FaxError FaxError { get; set; }
		public string FaxErrorString { get; set; } = string.Empty;
		public int GeneralError { get; set; }
		public DateTime SentDateTime { get; set; }
		public int Duration { get; set; }
	}

	public class FaxEventArgs : EventArgs
	{
		public Fax Fax { get; }

		public FaxEventArgs(Fax fax_)
		{
			Fax = fax_;
		}
	}

	public class Faxing
	{
		public Modem Modem { get; set; }
		public DeviceStatuses DeviceStatus { get; private set; } = DeviceStatuses.Idle;

		public event EventHandler<FaxEventArgs> FaxStatus;
		public event EventHandler<FaxEventArgs> FaxNegotiatedParameters;
		public event EventHandler<FaxEventArgs> FaxCompletionStatus;
		public event EventHandler<FaxEventArgs> FaxSetStartTime;
		public event EventHandler<FaxEventArgs> FaxSetEndTime;

		private volatile bool m_cancel;

		/// <summary>
		/// Makes the library's fax file from a TIFF: here the file is taken as it is.
		/// </summary>
		public void ImportFiles(string source_, string faxFile_)
		{
			File.Copy(source_, faxFile_, true);
		}

		public void CancelFax()
		{
			m_cancel = true;
		}

		/// <summary>
		/// Starts the transmission and returns at once; the events follow on another thread.
		/// </summary>
		public void Send(Fax fax_)
		{
			m_cancel = false;
			DeviceStatus = DeviceStatuses.Dialing;
			Task.Run(() => Transmit(fax_));
		}

		private void Transmit(Fax fax_)
		{
			DateTime start = DateTime.Now;
			DeviceStatus = DeviceStatuses.Sending;
			fax_.SentDateTime = start;
			Raise(FaxSetStartTime, fax_);
			fax_.FaxStatus = DataTech.FaxManJr.FaxStatus.FaxSending;
			Raise(FaxStatus, fax_);
			if (Environment.GetEnvironmentVariable("FAXMANJR_FAIL") == "true" || m_cancel)
			{
				fax_.FaxError = FaxError.FaxNoCarrier;
				fax_.FaxErrorString = m_cancel ? "Cancelled" : "No carrier";
				fax_.GeneralError = 1;
			}
			else
			{
				fax_.Speed = 14400;
				fax_.FaxResolution = "Fine";
				fax_.RemoteID = fax_.FaxNumber;
				Raise(FaxNegotiatedParameters, fax_);
				string dir = Environment.GetEnvironmentVariable("FAXMANJR_OUT") ?? Path.Combine(Path.GetTempPath(), "faxmanjr-sent");
				Directory.CreateDirectory(dir);
				foreach (string file in fax_.FaxFiles)
				{
					fax_.FaxStatus = DataTech.FaxManJr.FaxStatus.PageXmitBeg;
					Raise(FaxStatus, fax_);
					File.Copy(file, Path.Combine(dir, fax_.FaxNumber + "-" + fax_.UserData + ".tif"), true);
					fax_.FaxStatus = DataTech.FaxManJr.FaxStatus.PageXmitDone;
					Raise(FaxStatus, fax_);
				}
				fax_.FaxError = FaxError.FaxOK;
			}
			fax_.Duration = (int)(DateTime.Now - start).TotalSeconds;
			Raise(FaxSetEndTime, fax_);
			DeviceStatus = DeviceStatuses.Idle;
			Raise(FaxCompletionStatus, fax_);
		}

		private void Raise(EventHandler<FaxEventArgs> event_, Fax fax_)
		{
			event_?.Invoke(this, new FaxEventArgs(fax_));
		}
	}
}
