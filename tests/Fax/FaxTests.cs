/*
 * Exercises the fax queue store and the fax connector's end-to-end send path. The queue tests each
 * make a fresh database file and hand its path to Save, Next and Update as a delegate, so all
 * three work on the same file. The expected picks show Next selecting by status and priority and
 * skipping numbers it is told are busy. The last test starts a remote data server and an engine
 * with a ClientFax module, waits for the engine to link, sends a PDF fax, and then waits for both
 * a Success status report and a TIFF in the output folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using prineTia.Connector.ClientFax;
using prineTia.Framework;
using prineTia.Stubs;
using Xunit;
using static prineTia.Tests.EngineRun;

namespace prineTia.Tests.Fax
{
    public class FaxTests
    {
        /// <summary>
        /// Builds a fax whose document name and phone number are both the given number, with a
        /// fresh message uid and a one-byte blob, so tests tell faxes apart by uid and address them
        /// by number.
        /// </summary>
        static xwmFax Fax(kvPriority priority_, string number_)
        {
            var fax = new xwmFax { MessageUid = Guid.NewGuid(), Priority = priority_, DocumentName = number_, BinaryBlob = new byte[] { 1 } };
            fax.PhoneNumber.PhoneNumber = number_;
            return fax;
        }

        [Fact]
        public void TheQueueGivesTheMostUrgentFaxWhoseNumberIsNotBusy()
        {
            string path = Path.Combine(TestDb.NewDir(), "Fax-queue.db");
            // The queue methods take the database location as a function, so this lambda points
            // every call at the same file.
            Func<string> db = () => path;
            // The faxes are saved out of priority order, so getting High first shows that Next
            // orders by priority, not by insertion.
            xwmFax low = Fax(kvPriority.Low, "111"), high = Fax(kvPriority.High, "222"), normal = Fax(kvPriority.Normal, "333");
            foreach (var fax in new[] { low, high, normal })
                xFaxQueueTable.Save(fax, db);

            // With no busy numbers, High "222" comes first. Once "222" is listed as busy it is
            // skipped, and Normal "333" wins over Low "111".
            Assert.Equal(high.MessageUid, xFaxQueueTable.Next(kvStatusCode.New, new List<string>(), db).message_uid);
            Assert.Equal(normal.MessageUid, xFaxQueueTable.Next(kvStatusCode.New, new List<string> { "222" }, db).message_uid);

            // A status change takes the fax out of the New ones.
            xFaxQueueTable.Update(new { message_uid = high.MessageUid, status_code = kvStatusCode.Processing, status_message = "sending", modified = DateTime.Now }, db);
            // After the update, High is Processing, so the New lookup without a busy list falls
            // through to Normal.
            Assert.Equal(normal.MessageUid, xFaxQueueTable.Next(kvStatusCode.New, db).message_uid);
            // The Processing lookup returns the updated row, which shows that Update also wrote
            // status_message.
            Assert.Equal("sending", xFaxQueueTable.Next(kvStatusCode.Processing, db).status_message);
        }

        [Fact]
        public void AFaxSentAgainIsQueuedAsNewOnceMore()
        {
            string path = Path.Combine(TestDb.NewDir(), "Fax-queue.db");
            Func<string> db = () => path;
            xwmFax fax = Fax(kvPriority.Normal, "444");
            xFaxQueueTable.Save(fax, db);
            // The fax ends in Failure and so is no longer among the New ones.
            xFaxQueueTable.Update(new { message_uid = fax.MessageUid, status_code = kvStatusCode.Failure, modified = DateTime.Now }, db);

            // Saving the same message uid again resets it to New, and Next(New) finds it.
            xFaxQueueTable.Save(fax, db);
            Assert.Equal(fax.MessageUid, xFaxQueueTable.Next(kvStatusCode.New, db).message_uid);
        }

        [Fact]
        public void AFaxFromTheDataServerIsSentAndItsStatusReported()
        {
            string dir = TestDb.NewDir(), pdf = Path.Combine(dir, "report.pdf"), sent = Path.Combine(dir, "sent");
            // Ghostscript writes a one-page blank PDF. It must be on the PATH, and WaitForExit
            // makes sure the file exists before it is read below.
            Process.Start("gs", "-q -sDEVICE=pdfwrite -o " + pdf + " -c showpage").WaitForExit();
            // The engine writes the sent image into this folder, which the last assert inspects.
            Environment.SetEnvironmentVariable("FAXMANJR_OUT", sent);
            int serverPort = FreePort();
            var server = new RemoteDataServer(serverPort, TextWriter.Null);
            var reports = new List<xwmStatusReport>();
            bool linked = false;
            // The handler runs outside the test thread, so reports is locked on both sides. A
            // device info message sets linked, which the test takes as the engine having
            // connected.
            server.Received += (xwm) => { linked |= xwm is xwmDeviceInfo; if (xwm is xwmStatusReport r) lock (reports) reports.Add(r); };
            Guid faxConnector = Guid.NewGuid();
            // The SQL sets the uid of the module named 'Fax-c' to faxConnector, so that SendFax
            // below can address it. The stop mutex name is unique per run.
            var engine = Start(new StringBuilder(),
                DataServer(serverPort),
                Module("Fax", "Passthrough", "Passthrough", "ClientFax", "rpc_server_uid", Guid.NewGuid().ToString(), "stop_mutex", "fax-test-" + faxConnector),
                $"update module set module_uid = '{faxConnector}' where module_name = 'Fax-c'");
            try
            {
                Assert.True(WaitFor(() => linked));
                server.SendFax(faxConnector, File.ReadAllBytes(pdf), "report.pdf", "5551234");
                // Waits up to 20 seconds for a Success report.
                Assert.True(WaitFor(() => { lock (reports) return reports.Any(r => r.StatusCode == kvStatusCode.Success); }, 20000));
                // Exactly one TIFF must exist, named after the dialled number followed by a
                // suffix.
                Assert.Single(Directory.GetFiles(sent, "5551234-*.tif"));
            }
            finally
            {
                // Both are stopped in finally, so a failed assert does not leave the engine or the
                // server running.
                engine.Stop();
                server.Stop();
            }
        }
    }
}
