/*
 * Stand-in for the Windows local-RPC library the framework's xRpcApi is built on (ncalrpc endpoints
 * named by a GUID). Each endpoint is a TCP listener on 127.0.0.1; the endpoint name maps to its port
 * through a file of that name in <temp>/prineTia-rpc. A call sends [length:int32 LE][request] on a
 * new connection and reads [length][response] back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace prineTia.Framework.MsRpc
{
	public enum RpcProtseq
	{
		ncalrpc,
	}

	public enum RpcAuthentication
	{
		RPC_C_AUTHN_NONE = 0,
	}

	public enum RpcError
	{
		RPC_S_OK = 0,
		RPC_S_SERVER_UNAVAILABLE = 1722,
		RPC_S_CALL_FAILED = 1726,
	}

	public class RpcException : Exception
	{
		public RpcError RpcError { get; }

		public RpcException(RpcError error_, string message_, Exception inner_ = null)
			: base(message_, inner_)
		{
			RpcError = error_;
		}
	}

	public interface IRpcClientInfo
	{
	}

	internal static class RpcEndpoints
	{
		public static string PathOf(string endpoint_)
		{
			string dir = Path.Combine(Path.GetTempPath(), "prineTia-rpc");
			Directory.CreateDirectory(dir);
			return Path.Combine(dir, endpoint_.Trim('{', '}'));
		}

		public static byte[] ReadFrame(Stream s_)
		{
			byte[] len = ReadExactly(s_, 4);
			return ReadExactly(s_, BitConverter.ToInt32(len, 0));
		}

		public static void WriteFrame(Stream s_, byte[] data_)
		{
			s_.Write(BitConverter.GetBytes(data_.Length), 0, 4);
			s_.Write(data_, 0, data_.Length);
		}

		static byte[] ReadExactly(Stream s_, int count_)
		{
			var buf = new byte[count_];
			for (int n = 0, r; n < count_; n += r)
				if ((r = s_.Read(buf, n, count_ - n)) <= 0)
					throw new EndOfStreamException();
			return buf;
		}
	}

	public class RpcServerApi : IDisposable
	{
		public delegate byte[] RpcExecuteHandler(IRpcClientInfo client_, byte[] input_);
		public event RpcExecuteHandler OnExecute;

		private readonly List<string> m_endpoints = new List<string>();
		private readonly List<TcpListener> m_listeners = new List<TcpListener>();

		public Guid IID { get; }

		/// <summary>
		/// This constructor ignores the call limits, the request-size limit and the TCP flag, so
		/// requests of any size and number are served; the Windows RPC runtime applies such limits
		/// to the interface it registers.
		/// </summary>
		public RpcServerApi(Guid iid_, int maxCalls_, int maxRequestBytes_, bool allowAnonTcp_)
		{
			IID = iid_;
		}

		public void AddProtocol(RpcProtseq protocol_, string endpoint_, int maxCalls_)
		{
			m_endpoints.Add(endpoint_);
		}

		public void AddAuthentication(RpcAuthentication auth_)
		{
		}

		public void StartListening()
		{
			foreach (string endpoint in m_endpoints)
			{
				var listener = new TcpListener(IPAddress.Loopback, 0);
				listener.Start();
				m_listeners.Add(listener);
				File.WriteAllText(RpcEndpoints.PathOf(endpoint), ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
				new Thread(() => AcceptProc(listener)) { IsBackground = true, Name = "rpc " + endpoint }.Start();
			}
		}

		public void StopListening()
		{
			foreach (TcpListener listener in m_listeners)
				listener.Stop();
			m_listeners.Clear();
			foreach (string endpoint in m_endpoints)
				File.Delete(RpcEndpoints.PathOf(endpoint));
		}

		public void Dispose()
		{
			StopListening();
		}

		protected virtual byte[] Execute(IRpcClientInfo client_, byte[] input_)
		{
			return OnExecute?.Invoke(client_, input_) ?? new byte[0];
		}

		private void AcceptProc(TcpListener listener_)
		{
			try
			{
				while (true)
				{
					TcpClient client = listener_.AcceptTcpClient();
					ThreadPool.QueueUserWorkItem((state_) =>
					{
						// Handlers always get null for the client info here, whereas the Windows
						// runtime describes the calling client.
						using (client)
						using (NetworkStream s = client.GetStream())
							RpcEndpoints.WriteFrame(s, Execute(null, RpcEndpoints.ReadFrame(s)));
					});
				}
			}
			catch (Exception)
			{
				// The listener was stopped.
			}
		}
	}

	public class RpcClientApi : IDisposable
	{
		private readonly string m_endpoint;

		/// <summary>
		/// The interface id, protocol and server are ignored here: only the endpoint name picks the
		/// port, unlike a Windows RPC binding, which is made from all of them.
		/// </summary>
		public RpcClientApi(Guid iid_, RpcProtseq protocol_, string server_, string endpoint_)
		{
			m_endpoint = endpoint_;
		}

		public byte[] Execute(byte[] input_)
		{
			int port;
			try
			{
				port = int.Parse(File.ReadAllText(RpcEndpoints.PathOf(m_endpoint)));
			}
			catch (Exception ex)
			{
				throw new RpcException(RpcError.RPC_S_SERVER_UNAVAILABLE, "No RPC server on endpoint " + m_endpoint, ex);
			}
			try
			{
				using (var client = new TcpClient())
				{
					client.Connect(IPAddress.Loopback, port);
					using (NetworkStream s = client.GetStream())
					{
						RpcEndpoints.WriteFrame(s, input_);
						return RpcEndpoints.ReadFrame(s);
					}
				}
			}
			catch (SocketException ex)
			{
				throw new RpcException(RpcError.RPC_S_SERVER_UNAVAILABLE, "RPC server on endpoint " + m_endpoint + " unavailable", ex);
			}
			catch (IOException ex)
			{
				throw new RpcException(RpcError.RPC_S_CALL_FAILED, "RPC call to " + m_endpoint + " failed", ex);
			}
		}

		public void Dispose()
		{
		}
	}
}
