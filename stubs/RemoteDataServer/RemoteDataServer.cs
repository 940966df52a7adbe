/*
 * Stand-in for the remote data server the DataServer translator (074) logs in to. It listens on a
 * loopback port, answers xwmLogin with xwmStatus (Success and its own uid, or Failure when it is
 * set to refuse logins), takes device lists, heartbeats and everything else, prints what it
 * receives (for results, orders and ADT: the source module and the text of the blob), and sends an
 * xwmOrder, xwmResults, xwmFax or xwmPrint to a module when asked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using prineTia.Framework;

namespace prineTia.Stubs
{
	public class RemoteDataServer
	{
		private readonly TcpListener m_listener;
		private readonly TextWriter m_out;
		private readonly List<NetworkStream> m_clients = new List<NetworkStream>();

		public Guid ServerUid { get; } = Guid.NewGuid();
		public bool RefuseLogins { get; set; }
		public int Port => ((IPEndPoint)m_listener.LocalEndpoint).Port;
		public event Action<xWireMessageBase> Received;

		public RemoteDataServer(int port_, TextWriter out_)
		{
			m_out = out_;
			m_listener = new TcpListener(IPAddress.Loopback, port_);
			m_listener.Start();
			new Thread(AcceptProc) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			m_listener.Stop();
			lock (m_clients)
				foreach (NetworkStream s in m_clients)
					s.Close();
		}

		/// <summary>
		/// Sends an order (an ASTM text) to the module with the given uid, through every client.
		/// </summary>
		public void SendOrder(Guid moduleUid_, string astm_)
		{
			var order = new xwmOrder
			{
				BlobType = kvKey.ASTM,
				BinaryBlob = PacketEncoding.GetBytes(astm_),
			};
			SendTo(moduleUid_, order);
		}

		/// <summary>
		/// Sends results (the text of an ASTM or HL7 message, as blobType_ says) to the module with the
		/// given uid, through every client; returns the message uid.
		/// </summary>
		public Guid SendResults(Guid moduleUid_, kvKey blobType_, string text_)
		{
			var results = new xwmResults
			{
				BlobType = blobType_,
				BinaryBlob = PacketEncoding.GetBytes(text_),
			};
			SendTo(moduleUid_, results);
			return results.MessageUid;
		}

		/// <summary>
		/// Sends a fax (a PDF) for the given phone number to the module with the given uid.
		/// </summary>
		public void SendFax(Guid moduleUid_, byte[] pdf_, string documentName_, string phoneNumber_)
		{
			var fax = new xwmFax
			{
				DocumentName = documentName_,
				BinaryBlob = pdf_,
			};
			fax.PhoneNumber.PhoneNumber = phoneNumber_;
			SendTo(moduleUid_, fax);
		}

		/// <summary>
		/// Sends a print job (its text) to the module with the given uid, through every client.
		/// </summary>
		public void SendPrint(Guid moduleUid_, string text_)
		{
			var print = new xwmPrint
			{
				BlobType = kvKey.Text,
				StringBlob = text_,
			};
			SendTo(moduleUid_, print);
		}

		/// <summary>
		/// Sends the message from this server to the module with the given uid, through every client.
		/// </summary>
		private void SendTo(Guid moduleUid_, xWireMessageBase xwm_)
		{
			xwm_.SendingEntityUidType = kvKey.DataServerUID;
			xwm_.SendingEntityUid = ServerUid;
			xwm_.RecipientEntityUidType = kvKey.DeviceUID;
			xwm_.RecipientEntityUid = moduleUid_;
			lock (m_clients)
				foreach (NetworkStream s in m_clients)
					Send(s, xwm_);
			m_out.WriteLine("sent {0} {1} to {2}", xwm_.GetType().Name, xwm_.MessageUid, moduleUid_);
		}

		private void AcceptProc()
		{
			try
			{
				while (true)
				{
					TcpClient client = m_listener.AcceptTcpClient();
					m_out.WriteLine("client connected from {0}", client.Client.RemoteEndPoint);
					NetworkStream stream = client.GetStream();
					lock (m_clients)
						m_clients.Add(stream);
					new Thread(() => ReadProc(stream)) { IsBackground = true }.Start();
				}
			}
			catch (Exception)
			{
				// The listener was stopped.
			}
		}

		private void ReadProc(NetworkStream stream_)
		{
			var ps = new xWireParseState();
			var buf = new byte[4096];
			try
			{
				int count;
				while ((count = stream_.Read(buf, 0, buf.Length)) > 0)
				{
					ps.AppendData(new PacketBuffer(buf, 0, count, true));
					while (ps.TryParseHeader())
						OnMessage(stream_, xWireMessageBase.Deserialize(ps));
				}
			}
			catch (Exception ex)
			{
				m_out.WriteLine("client error: {0}", ex.Message);
			}
			lock (m_clients)
				m_clients.Remove(stream_);
			m_out.WriteLine("client disconnected");
		}

		private void OnMessage(NetworkStream stream_, xWireMessageBase xwm_)
		{
			m_out.WriteLine("received {0} {1} from {2}", xwm_.GetType().Name, xwm_.MessageUid, xwm_.SendingEntityUid);
			switch (xwm_)
			{
				case xwmLogin login:
					m_out.WriteLine("  login of {0}, heartbeat {1}s", login.SendingEntityName, login.HeartbeatInterval);
					Send(stream_, new xwmStatus
					{
						SendingEntityUidType = kvKey.DataServerUID,
						SendingEntityUid = ServerUid,
						RefMessageUid = login.MessageUid,
						StatusCode = RefuseLogins ? kvStatusCode.Failure : kvStatusCode.Success,
					});
					break;
				case xwmDeviceInfo devices:
					foreach (DeviceInfo d in devices.Devices)
						m_out.WriteLine("  device {0} {1} {2}", d.DeviceName, d.DeviceType, d.DeviceUid);
					break;
				case xwmResults results:
					PrintBlob("results", xwm_.SourceDeviceUid, results.BlobType == kvKey.Text ? results.StringBlob : PacketEncoding.GetString(results.BinaryBlob ?? new byte[0]));
					break;
				case xwmOrder order:
					PrintBlob("order", xwm_.SourceDeviceUid, order.BlobType == kvKey.Text ? order.StringBlob : PacketEncoding.GetString(order.BinaryBlob ?? new byte[0]));
					break;
				case xwmADT adt:
					PrintBlob("ADT", xwm_.SourceDeviceUid, adt.BlobType == kvKey.Text ? adt.StringBlob : PacketEncoding.GetString(adt.BinaryBlob ?? new byte[0]));
					break;
				case xwmStatusReport report:
					m_out.WriteLine("  status of {0}: {1} {2} {3}", report.RefMessageUid, report.StatusCode, report.ErrorCode, report.StatusMessage);
					break;
			}
			Received?.Invoke(xwm_);
		}

		private void PrintBlob(string what_, Guid sourceUid_, string text_)
		{
			m_out.WriteLine("  {0} of module {1}:", what_, sourceUid_);
			foreach (string line in text_.Split('\r', '\n'))
				if (line.Length > 0)
					m_out.WriteLine("    {0}", line);
		}

		private static void Send(NetworkStream stream_, xWireMessageBase xwm_)
		{
			byte[] frame = xwm_.Serialize();
			lock (stream_)
				stream_.Write(frame, 0, frame.Length);
		}

		/// <summary>
		/// RemoteDataServer.exe --port=N [--refuse-login]; then on standard input
		/// "order &lt;module uid&gt; &lt;file with the ASTM text&gt;" sends an order,
		/// "results &lt;module uid&gt; ASTM|HL7 &lt;file&gt;" results, "fax &lt;module uid&gt; &lt;PDF file&gt;
		/// &lt;phone number&gt;" a fax, "print &lt;module uid&gt; &lt;file&gt;" a print job with the file's text,
		/// "quit" stops.
		/// </summary>
		static int Main(string[] args_)
		{
			int port = 0;
			bool refuse = false;
			foreach (string arg in args_)
			{
				if (arg.StartsWith("--port="))
					port = int.Parse(arg.Substring(7));
				else if (arg == "--refuse-login")
					refuse = true;
			}
			var server = new RemoteDataServer(port, Console.Out) { RefuseLogins = refuse };
			Console.WriteLine("remote data server {0} listening on 127.0.0.1:{1}", server.ServerUid, server.Port);
			string line;
			while ((line = Console.ReadLine()) != null && line != "quit")
			{
				string[] words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 3 && words[0] == "order")
					server.SendOrder(Guid.Parse(words[1]), File.ReadAllText(words[2]).Replace("\r\n", "\r").Replace('\n', '\r'));
				else if (words.Length == 3 && words[0] == "results" && words[2].Contains(" "))
				{
					string[] rest = words[2].Split(new[] { ' ' }, 2);
					server.SendResults(Guid.Parse(words[1]), (kvKey)Enum.Parse(typeof(kvKey), rest[0]), File.ReadAllText(rest[1]).Replace("\r\n", "\r").Replace('\n', '\r'));
				}
				else if (words.Length == 3 && words[0] == "fax" && words[2].Contains(" "))
				{
					string[] rest = words[2].Split(' ');
					server.SendFax(Guid.Parse(words[1]), File.ReadAllBytes(rest[0]), Path.GetFileName(rest[0]), rest[1]);
				}
				else if (words.Length == 3 && words[0] == "print")
					server.SendPrint(Guid.Parse(words[1]), File.ReadAllText(words[2]));
				else if (words.Length > 0)
					Console.WriteLine("usage: order <module uid> <ASTM file> | results <module uid> ASTM|HL7 <file> | fax <module uid> <PDF file> <phone number> | print <module uid> <file> | quit");
			}
			server.Stop();
			return 0;
		}
	}
}
