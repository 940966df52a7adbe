/*
 * The ClientRest connector: the translator's link to a host's REST interface. Opening the resource
 * takes base_url, user_agent, authentication ("Basic" sends auth_username and auth_password) from
 * the params of xmOpenResource; each xmWriteData is one HTTP request to base_url + its endpoint,
 * with its method, content_type and accept params and the data (if any) as body. The response body
 * comes back to the translator as xmDataAvailable; a request that fails or gets an error status is
 * posted as an IoError transport error.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using prineTia.Framework;

namespace prineTia.Connector.ClientRest
{
	public class cnClientRest : xConnectorBase
	{
		private Guid m_ResourceUid = Guid.Empty;
		private xParamDictionary m_openParams;

		public cnClientRest(xModule module_, xParamDictionary params_, IPluginActivator activator_)
			: base(module_, params_, activator_)
		{
		}

		public override void ReceiveMessage(xmIMessage xm_)
		{
			HandleMessage((dynamic)xm_);
		}

		private void HandleMessage(xmOpenResource xm_)
		{
			m_openParams = xm_.Params.Clone();
			m_ResourceUid = Guid.NewGuid();
			m_log.Info("REST resource open on {0}", m_openParams.ParamString("base_url", ""));
			PostToParent(new xmResourceOpen(ModuleUid, m_ResourceUid));
		}

		private void HandleMessage(xmCloseResource xm_)
		{
			if (m_ResourceUid == Guid.Empty || xm_.ResourceUid != m_ResourceUid)
				return;
			m_ResourceUid = Guid.Empty;
			PostToParent(new xmResourceClosed(ModuleUid, xm_.ResourceUid));
		}

		private void HandleMessage(xmWriteData xm_)
		{
			if (m_ResourceUid == Guid.Empty)
			{
				PostToParent(new xmTransportError(ModuleUid, Guid.Empty, "REST resource not open", eTransportError.IoError));
				return;
			}
			string url = m_openParams.ParamString("base_url", "").TrimEnd('/') + "/" + xm_.Params.ParamString("endpoint", "").TrimStart('/');
			try
			{
				var request = (HttpWebRequest)WebRequest.Create(url);
				request.Method = xm_.Params.ParamString("method", "GET");
				request.UserAgent = m_openParams.ParamString("user_agent", "");
				request.Accept = xm_.Params.ParamString("accept", "");
				if (m_openParams.ParamString("authentication", "").Equals("Basic", StringComparison.OrdinalIgnoreCase))
				{
					string user = m_openParams.ParamString("auth_username", "") + ":" + m_openParams.ParamString("auth_password", "");
					request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user));
				}
				if (xm_.Data.Length > 0)
				{
					request.ContentType = xm_.Params.ParamString("content_type", "");
					request.ContentLength = xm_.Data.Length;
					using (Stream s = request.GetRequestStream())
						s.Write(xm_.Data.RawUnsafeBuffer, 0, xm_.Data.Length);
				}
				m_log.Debug4("{0} {1}", request.Method, url);
				byte[] body;
				using (var response = (HttpWebResponse)request.GetResponse())
				using (var ms = new MemoryStream())
				{
					response.GetResponseStream().CopyTo(ms);
					body = ms.ToArray();
				}
				if (xm_.PacketUid != Guid.Empty)
					PostToParent(new xmPacketSent(ModuleUid, m_ResourceUid, xm_.PacketUid));
				m_log.BinaryDump("Received bytes: " + body.Length, body, body.Length);
				PostToParent(new xmDataAvailable(ModuleUid, m_ResourceUid, Guid.Empty, body, body.Length));
			}
			catch (Exception ex)
			{
				string msg = string.Format("{0} {1} failed: {2}", xm_.Params.ParamString("method", "GET"), url, ex.Message);
				m_log.Warning(msg);
				PostToParent(new xmTransportError(ModuleUid, m_ResourceUid, msg, eTransportError.IoError));
			}
		}
	}
}
