/*
 * Declares the options that the CommandLine parser fills for the fax proxy process: the stop
 * mutex, the connector's RPC GUID and the queue database path, which are required, plus an
 * optional debugger wait, a fixed log file and a log level.
 */
using System;

using CommandLine;

namespace prineTia.Connector.ClientFax.FaxManJrProxy
{
	public class CommandLineOptions
	{
		[Option("mtx", Required = true, HelpText = "Proxy stop mutex name")]
		public string StopMutex { get; set; }

		// The parser cannot make a Guid: it reads the text, the property parses it.
		[Option("rpc", Required = true, HelpText = "Connector's RPC server GUID")]
		public string CnRpcServerUidText { get; set; }
		/// <summary>
		/// The text is parsed on every read, and malformed text throws a FormatException.
		/// </summary>
		public Guid CnRpcServerUid => Guid.Parse(CnRpcServerUidText);

		[Option("queue", Required = true, HelpText = "Path to fax queue database")]
		public string FaxQueueDbPath { get; set; }

		[Option("wait", Required = false, HelpText = "Wait for debugger")]
		public bool WaitForDebugger { get; set; }

		[Option("fixed-log", HelpText = "Fixed log file for this process")]
		public string FixedLogPath { get; set; }

		// Not command-line driven
		public string AppDir { get; set; }
		public string AppTempDir { get; set; }

		/// <summary>
		/// This falls back to "Info" when the option is omitted.
		/// </summary>
		[Option("log-level", HelpText = "Maximum logging level")]
		public string MaxLogLevel { get; set; } = "Info";
	}
}
