// Tests of the migration tool (064): the clone it backs up and installs with (002), and the client
// settings file it writes after Confirm. The form needs a display, so its two steps run on a form
// object made without its constructor (no controls) and a log without its box.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Xml.Linq;
using DirectoryClone;
using LoggingAndProgress;
using MigrateWsTo20;
using xLab.Enums;
using Xunit;

namespace Migration.Tests
{
    /// <summary>
    /// Runs the directory clone on a small temporary tree and checks both the copied files and the
    /// sequence of State values passed to its callback, including the lone Error report for a
    /// missing source. It also drives the form's connection check and its settings-file step
    /// through reflection, on an object whose constructor never ran. The private fields those steps
    /// are given are set with Set, and the private methods are reached with Call. A loopback
    /// TcpListener on a port the system picks gives the check something to reach, and stopping it
    /// makes the same check fail.
    /// </summary>
    public class MigrationTests
    {
        /// <summary>
        /// Each call gives a new, empty folder named by a fresh GUID, so tests never share files;
        /// nothing here deletes the folders afterwards.
        /// </summary>
        static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "migration-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void CloneCopiesTheTreeAndReportsTheStatesTheFormShowsProgressBy()
        {
            string src = NewDir();
            Directory.CreateDirectory(Path.Combine(src, "lang"));
            File.WriteAllText(Path.Combine(src, "xLab.exe"), "2.0");
            File.WriteAllText(Path.Combine(src, "lang", "en.txt"), "en");
            // The bin level is not created here, so the copy succeeding shows the clone creates
            // its destination.
            string dst = Path.Combine(NewDir(), "bin");
            var states = new List<State>();

            // .Result blocks until the clone ends, and the callback keeps only the state of each
            // report.
            Assert.True(CloneDirectory.CloneDirAsync(src, dst, (state_, msg_, total_, done_) => states.Add(state_)).Result);
            Assert.Equal("2.0", File.ReadAllText(Path.Combine(dst, "xLab.exe")));
            Assert.Equal("en", File.ReadAllText(Path.Combine(dst, "lang", "en.txt")));
            // The form resets its bar on Loading and steps it on Running.
            Assert.Equal(State.Loading, states.First());
            // Two Running reports match the two files copied, one at the top and one inside lang.
            Assert.Equal(2, states.Count((s) => s == State.Running));
            Assert.Equal(State.Done, states.Last());

            states.Clear();
            // A source that does not exist makes the clone return false, with Error as its only
            // report.
            Assert.False(CloneDirectory.CloneDirAsync(Path.Combine(src, "missing"), dst, (state_, msg_, total_, done_) => states.Add(state_)).Result);
            Assert.Equal(State.Error, Assert.Single(states));
        }

        [Fact]
        public void ClientSettingsGetTheUrlAndPortThatAnswered()
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            string dir = NewDir();
            // GetUninitializedObject skips the constructor, so no controls are built and every
            // field starts at its default value.
            var form = (MigrateWs)FormatterServices.GetUninitializedObject(typeof(MigrateWs));
            var log = new LogProg { m_LogFilePath = dir };
            log.createLogFile("Migrate");
            Set(form, "m_LogP", log);
            Set(form, "m_xQueryClientXmlPath", Path.Combine(dir, "xQueryClient"));

            // Confirm's check, then Next's settings file.
            Assert.True(Call<Task<bool>>(form, "verifIP_PortAsync", "127.0.0.1", port).Result);
            // The test expects false from CreateXml and then reads the xQueryClient.xml file it
            // wrote under the folder set above.
            Assert.False(Call<bool>(form, "CreateXml", "QueryClient"));
            // No address or port is passed to CreateXml, so the values in the file come from the
            // form after the check just made.
            XElement qs = XDocument.Load(Path.Combine(dir, "xQueryClient", "xQueryClient.xml")).Root.Element("qs");
            Assert.Equal("127.0.0.1", (string)qs.Element("qsip"));
            Assert.Equal(port.ToString(), (string)qs.Element("qsport"));

            // With the listener stopped nothing answers on the port, so the same check now returns
            // false.
            listener.Stop();
            Assert.False(Call<Task<bool>>(form, "verifIP_PortAsync", "127.0.0.1", port).Result);
        }

        /// <summary>
        /// GetField returns null for a wrong name, and SetValue on that null then throws.
        /// </summary>
        static void Set(object obj_, string field_, object value_)
        {
            obj_.GetType().GetField(field_, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(obj_, value_);
        }

        /// <summary>
        /// An exception thrown inside the method arrives wrapped in TargetInvocationException.
        /// </summary>
        static T Call<T>(object obj_, string method_, params object[] args_)
        {
            return (T)obj_.GetType().GetMethod(method_, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(obj_, args_);
        }
    }
}
