/*
 * Stand-in for the REST interface of the host the PracticeFusion translators talk to (057 posts
 * results to it, 081 polls it for orders and posts an ACK for each). It listens on
 * http://127.0.0.1:<port>/. A GET on a path answers with the HL7 documents it was given for that
 * path, as <Hl7Documents><Hl7Document>...</Hl7Document></Hl7Documents>, until an ACK whose MSA-2
 * names a document's MSH-10 is posted. Every POST or PUT is printed and reported; an HL7 message
 * that is not an ACK is answered with an ACK of it whose MSA-1 is Answer (AA unless set).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace prineTia.Stubs
{
	public class RestHost
	{
		private readonly HttpListener m_listener = new HttpListener();
		private readonly TextWriter m_out;
		private readonly List<KeyValuePair<string, string>> m_documents = new List<KeyValuePair<string, string>>();

		public string Answer { get; set; } = "AA";
		/// <summary>
		/// Raised for each POST or PUT with the path and the body.
		/// </summary>
		public event Action<string, string> Received;

		public RestHost(int port_, TextWriter out_)
		{
			m_out = out_;
			m_listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port_));
			m_listener.Start();
			new Thread(ListenProc) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			m_listener.Close();
		}

		/// <summary>
		/// Serves the HL7 document at the path until it is acknowledged.
		/// </summary>
		public void Give(string path_, string hl7_)
		{
			lock (m_documents)
				m_documents.Add(new KeyValuePair<string, string>(path_, hl7_));
		}

		private void ListenProc()
		{
			try
			{
				while (true)
				{
					HttpListenerContext ctx = m_listener.GetContext();
					try
					{
						Handle(ctx);
					}
					catch (Exception ex)
					{
						m_out.WriteLine("request failed: {0}", ex.Message);
						ctx.Response.StatusCode = 500;
					}
					ctx.Response.Close();
				}
			}
			catch (Exception)
			{
				// The listener was stopped.
			}
		}

		private void Handle(HttpListenerContext ctx_)
		{
			string path = ctx_.Request.Url.AbsolutePath;
			string reply = string.Empty;
			if (ctx_.Request.HttpMethod == "GET")
			{
				var sb = new StringBuilder("<Hl7Documents>");
				lock (m_documents)
					foreach (var doc in m_documents.Where((d) => d.Key == path))
						sb.Append("<Hl7Document>").Append(System.Security.SecurityElement.Escape(doc.Value).Replace("\r", "&#13;")).Append("</Hl7Document>");
				reply = sb.Append("</Hl7Documents>").ToString();
				m_out.WriteLine("GET {0}: {1}", path, reply.Replace("&#13;", "\\r"));
			}
			else
			{
				string body = new StreamReader(ctx_.Request.InputStream, Encoding.UTF8).ReadToEnd();
				m_out.WriteLine("{0} {1}: {2}", ctx_.Request.HttpMethod, path, body.Replace("\r", "\\r"));
				string[] msh = Segment(body, "MSH");
				string[] msa = Segment(body, "MSA");
				if (msa != null && msa.Length > 2)
				{
					lock (m_documents)
						m_documents.RemoveAll((d) => Field(Segment(d.Value, "MSH"), 9) == msa[2]);
				}
				else if (msh != null)
				{
					reply = string.Format("MSH|^~\\&|{0}|{1}|{2}|{3}|{4:yyyyMMddHHmmss}||ACK|{5}|P|{6}\rMSA|{7}|{8}\r",
						Field(msh, 4), Field(msh, 5), Field(msh, 2), Field(msh, 3), DateTime.Now, Guid.NewGuid().ToString("N"), Field(msh, 11), Answer, Field(msh, 9));
					m_out.WriteLine("  answered: {0}", reply.Replace("\r", "\\r"));
				}
				Received?.Invoke(path, body);
			}
			byte[] bytes = Encoding.UTF8.GetBytes(reply);
			ctx_.Response.ContentLength64 = bytes.Length;
			ctx_.Response.OutputStream.Write(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// The fields of the first segment of the message with the given name (MSH-n is [n-1]).
		/// </summary>
		private static string[] Segment(string hl7_, string name_)
		{
			string seg = hl7_.Split('\r', '\n').FirstOrDefault((s) => s.StartsWith(name_ + "|"));
			return seg?.Split('|');
		}

		private static string Field(string[] fields_, int i_)
		{
			return fields_ != null && i_ < fields_.Length ? fields_[i_] : string.Empty;
		}

		/// <summary>
		/// RestHost.exe --port=N; then on standard input "give &lt;path&gt; &lt;file with an HL7
		/// document&gt;" serves the document at the path, "answer AA|AE|AR" sets MSA-1 of the ACKs
		/// it sends, "quit" stops.
		/// </summary>
		static int Main(string[] args_)
		{
			int port = 0;
			foreach (string arg in args_)
				if (arg.StartsWith("--port="))
					port = int.Parse(arg.Substring(7));
			var host = new RestHost(port, Console.Out);
			Console.WriteLine("REST host listening on http://127.0.0.1:{0}/", port);
			string line;
			while ((line = Console.ReadLine()) != null && line != "quit")
			{
				string[] words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 3 && words[0] == "give")
					host.Give(words[1], File.ReadAllText(words[2]).Replace("\r\n", "\r").Replace('\n', '\r').TrimEnd('\r'));
				else if (words.Length == 2 && words[0] == "answer")
					host.Answer = words[1];
				else if (words.Length > 0)
					Console.WriteLine("usage: give <path> <HL7 file> | answer AA|AE|AR | quit");
			}
			host.Stop();
			return 0;
		}
	}
}
