/*
 * Runs the fax proxy as a command-line program: it parses options, starts logging, makes its temp
 * folder under the common application data folder, then creates and runs FaxManJrProxy and blocks
 * on the named stop mutex. When the supervisor releases or abandons that mutex, or a later step
 * throws, a created proxy is destroyed and the program returns.
 */
using prineTia.Connector.ClientFax.FaxManJrProxy;
using prineTia.Framework;
using CommandLine;

using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace prineTia.Connector.ClientFax.FaxManJrProxy
{
	class Program : IProvideLoggerContext
	{
		private CommandLineOptions m_opts;

		static void Main(string[] args_)
		{
			new Program().Run(args_);
		}
		#region IProvideLoggerContext

		string IProvideLoggerContext.CallerName => "FaxManJrProxy-" + this.GetHashCode().ToString("X");

		string IProvideLoggerContext.LogDirectory => "FaxManJrProxy";

		LL IProvideLoggerContext.MaxLogLevel
		{
			get
			{
				LL result;
				// A missing or unknown level name, which TryParse rejects case-sensitively, falls
				// back to Info.
				if (!Enum.TryParse<LL>(this.m_opts.MaxLogLevel, out result))
				{
					return LL.Info;
				}
				return result;
			}
		}

		#endregion

		void Run(string[] args_)
		{
			StringBuilder sb = new StringBuilder(4096);

			var parser = new Parser((settings) =>
			{
				settings.HelpWriter = new StringWriter(sb);
			});

			this.m_opts = new CommandLineOptions();

			// Help and error text from the parser is written into sb through HelpWriter, so it can
			// be shown in one message below.
			if (!parser.ParseArgumentsStrict(args_, this.m_opts, () => { }))
			{
				var err = "Error parsing command line.\n\nUsage:" + sb.ToString();

				if (Environment.UserInteractive)
					MessageBox.Show(err, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				else
					Console.Error.WriteLine(err);

				return;
			}

			Logger.Options.FixedLogFile = this.m_opts.FixedLogPath;

			// Options are parsed before this because the MaxLogLevel getter reads m_opts.
			var log = new Logger(this);
			log.Info("Proxy starting");


			// Establish and create the application directory
			this.m_opts.AppDir =
                Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
					"TorsaLor",
					((IProvideLoggerContext)this).LogDirectory);

			// Create a dir for temporary files 
			this.m_opts.AppTempDir =
            	Path.Combine(this.m_opts.AppDir, "temp");
			// If the temp folder cannot be made, the failure is logged and the proxy is never
			// started.
			try
			{
				Directory.CreateDirectory(this.m_opts.AppTempDir);
			}
			catch (Exception e_)
			{
				log.Error("Unable to create directory '" + this.m_opts.AppTempDir + "': " + e_.Message);
				return;
			}

			// Print broad startup debugging
			log.Info("Started with args:\r\n\t" + String.Join("\r\n\t", args_) + "\r\n");

			// Use SQLite3 to store faxing data (kvStatusCode and kvPriority are stored by name:
			// the enums carry sqlite-net's [StoreAsText])




			FaxManJrProxy proxy = null;
			try
			{
				// Create RPC server+callback
				proxy = new FaxManJrProxy(log, this.m_opts);
				proxy.Run();

				log.Debug("FaxManJrProxy created.\n\tmutex: " + m_opts.StopMutex + "\n");

				// Wait for supervisor to stop us
				var mtx = Mutex.OpenExisting(m_opts.StopMutex);
				log.Debug("Mutex open, blocking");

				// WaitOne returns only once this thread gets the mutex, which its owner holds
				// until it releases it. OpenExisting throws when no mutex of that name exists,
				// which lands in the general catch.
				mtx.WaitOne();
			}
			catch (AbandonedMutexException)
			{
				// Supervisor closed
				log.Debug("Mutex abandoned");
			}
			catch (Exception e)
			{
				log.Error("Exception: " + e.Message + "\n" + e.StackTrace + "\n");
			}
			finally
			{
				// proxy stays null when its constructor threw, so only a constructed proxy is
				// destroyed.
				if (null != proxy)
				{
					log.Info("Destroying FaxManJrProxy");
					// Always destroy FaxManJrProxy
					proxy.Destroy();
				}				
			}

			// Always exit
			log.Info("Exiting");
		}
	}
}
