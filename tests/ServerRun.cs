// Test helper: the stand-in remote data server, what it receives, and the real engine with the
// DataServer linked to it; the translator runs hold one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using prineTia.Core;
using prineTia.Framework;
using prineTia.Stubs;
using static prineTia.Tests.EngineRun;

namespace prineTia.Tests
{
    public sealed class ServerRun : IDisposable
    {
        public readonly RemoteDataServer Server;
        public readonly StringBuilder Log = new StringBuilder();
        public readonly List<xWireMessageBase> Received = new List<xWireMessageBase>();
        public prineTiaEngine Engine;

        /// <summary>
        /// Starts the stand-in server, then the engine with the DataServer and the given rows.
        /// </summary>
        public ServerRun(params string[] sql_)
        {
            int port = FreePort();
            Server = new RemoteDataServer(port, TextWriter.Null);
            Server.Received += (xwm) => { lock (Received) Received.Add(xwm); };
            Engine = Start(Log, new[] { DataServer(port) }.Concat(sql_).ToArray());
        }

        /// <summary>
        /// The messages of type T the stand-in has received so far.
        /// </summary>
        public List<T> Of<T>() where T : xWireMessageBase
        {
            lock (Received)
                return Received.OfType<T>().ToList();
        }

        public void Dispose()
        {
            Engine.Stop();
            Server.Stop();
        }
    }
}
