/*
 * The start of the engine, prineTia.Core.exe: mono prineTia.Core.exe --db-path=<folder holding
 * prineTia.db>. It runs until SIGINT or SIGTERM, then stops every plug-in.
 */
using System;
using System.IO;
using Mono.Unix;
using Mono.Unix.Native;

namespace prineTia.Core
{
	class Program
	{
		const string DBPATH = "--db-path=";

		static int Main(string[] args_)
		{
			string dbPath = null;
			foreach (string arg in args_)
				if (arg.ToLower().StartsWith(DBPATH))
					dbPath = arg.Substring(DBPATH.Length);
			if (string.IsNullOrEmpty(dbPath))
			{
				Console.Error.WriteLine("Usage: prineTia.Core.exe --db-path=<folder holding prineTia.db>");
				return 2;
			}
			if (Directory.Exists(dbPath))
				dbPath = Path.Combine(dbPath, "prineTia.db");

			var engine = new prineTiaEngine(dbPath, Console.Write);
			engine.Start();
			UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
			engine.Stop();
			return 0;
		}
	}
}
