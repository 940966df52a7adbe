/*
 * Reads a socket server's settings from a parameter dictionary: the port, the connection limit,
 * whether TLS is used and, only when it is, the certificate. A non-empty tls_certificate is loaded
 * as a certificate file with tls_certificate_password, while an empty one loads the
 * Resources.prineTia.pfx resource from the given assembly.
 */
using System.Reflection;
using prineTia.Framework;
using System.Security.Cryptography.X509Certificates;

namespace prineTia.Connector.ServerSocket {
  public class ServerSocketParams {
    public ushort PortNumber;
    public int ConnectionLimit;
    public bool UseTLS;
    public X509Certificate2 TlsCertificate;
    public int TlsAuthTimeout = 3000;

    public ServerSocketParams(xParamDictionary paramDic_, Assembly asm_) {
      PortNumber = paramDic_.ParamUShort("port_number", null);
      ConnectionLimit = paramDic_.ParamInt("connection_limit", "-1");
      UseTLS = paramDic_.ParamBool("use_tls", "false");
      if (UseTLS) {
        string certificateFile = paramDic_.ParamString("tls_certificate", "");
        TlsCertificate = certificateFile.Length > 0
          ? new X509Certificate2(certificateFile, paramDic_.ParamString("tls_certificate_password", ""))
          : new X509Certificate2(xUtil.ExtractResource(asm_, "Resources.prineTia.pfx"));
      }
    }

    /// <summary>
    /// Uses the assembly that holds this class as the source of the built-in certificate.
    /// </summary>
    public ServerSocketParams(xParamDictionary paramDic_)
      :this(paramDic_, Assembly.GetExecutingAssembly()) {
    }
  }
}
