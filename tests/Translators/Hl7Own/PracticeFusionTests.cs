/*
 * Two tests run REST translators against a RestHost on a free port. Rest builds the rows, and
 * Posts collects the bodies posted to one path. The first test sends ASTM results from the server
 * and checks the ORU body posted and the status report. The second queues two messages on the
 * orders path and checks that the ORM reaches the server and is acknowledged by a post to the acks
 * path. Each test stops the host in finally so it is released even when an assertion fails.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using prineTia.Framework;
using prineTia.Stubs;
using Xunit;
using static prineTia.Tests.EngineRun;

namespace prineTia.Tests.Translators.Hl7Own
{
    /// <summary>
    /// The REST pair over the ClientRest connector and the stand-in REST host: 057 posts results,
    /// 081 polls for orders and posts an ACK for each.
    /// </summary>
    public class PracticeFusionTests
    {
        /// <summary>
        /// The control ID PF71 must come back in the ACK's MSH and MSA, and the ORC ordering
        /// provider must reach OBR.
        /// </summary>
        public const string Orm = "MSH|^~\\&|PF|PFEHR|prineTia|LAB|20240101120000||ORM^O01|PF71|P|2.5.1\rPID|1||MRN71||FUSION^OLGA\rORC|NW|ORD71||||||||||DR1^WHO^DOC\rOBR|1|ORD71||LIPID^Lipid panel";

        public static string Rest(string name_, string subtype_, int port_, params string[] params_)
        {
            // The first resource's endpoint and method are left to the caller; the second resource
            // is fixed as POST to /acks, used for acknowledgements.
            var p = new List<string> { "base_url", "http://127.0.0.1:" + port_ + "/api", "user_agent", "prineTia", "authentication", "Basic", "auth_username", "lab", "auth_password", "secret",
                "res1_content_type", "text/plain", "res1_accept", "text/plain", "res2_endpoint", "/acks", "res2_method", "POST", "res2_content_type", "text/plain", "res2_accept", "text/plain" };
            // ClientRest gets no params of its own, so every setting is a translator param;
            // Translator reads them in name/value pairs and skips an unpaired last item.
            return Hl7Run.Translator(name_, subtype_, "ClientRest", new string[0], p.Concat(params_).ToArray());
        }

        public static List<string> Posts(RestHost host_, string path_)
        {
            var list = new List<string>();
            // The body is added under a lock because the event may be raised on another thread;
            // readers lock the same list.
            host_.Received += (path, body) => { if (path == path_) lock (list) list.Add(body); };
            return list;
        }

        [Fact]
        public void ResultsFromTheServerArePostedAsAnOruAndTheHostsAckIsReported()
        {
            int port = FreePort();
            var host = new RestHost(port, TextWriter.Null);
            List<string> posts = Posts(host, "/api/results");
            try
            {
                using (var run = new Hl7Run(Rest("PF-results", "PracticeFusionResults", port, "res1_endpoint", "/results", "res1_method", "POST")))
                {
                    run.Server.SendResults(Uid("PF-results"), kvKey.ASTM, "H|\\^&|||LIS\rP|1|PF61|PF61||FUSE^PAT\rO|1|S61|S61F|^^^GLU|R\rR|1|^^^GLU|95|mg/dL|70-99|N||F\rL|1|N\r");
                    xwmStatusReport status = run.Received<xwmStatusReport>();
                    Assert.Equal(kvStatusCode.Success, status.StatusCode);
                    Assert.Equal("Host Acked message", status.StatusMessage);
                    // Assert.Single fails unless exactly one body was posted to the results path.
                    string oru = Assert.Single(posts);
                    Assert.StartsWith("MSH|^~\\&|prineTia|Lab|Practice Fusion|sampleclinic|||ORU^R01|", oru);
                    // OBR places S61F, the third field of the ASTM O record, in both of its ID
                    // fields.
                    Assert.Contains("\rOBR|1|S61F|S61F|GLU^^L|", oru);
                    Assert.Contains("\rOBX|1||GLU^^L||95|^mg/dL|", oru);
                }
            }
            finally
            {
                host.Stop();
            }
        }

        [Fact]
        public void AnOrderTheHostServesGoesToTheServerAndIsAcked()
        {
            int port = FreePort();
            var host = new RestHost(port, TextWriter.Null);
            List<string> acks = Posts(host, "/api/acks");
            host.Give("/api/orders", Orm);
            // The second queued message is an ORU; only the ORM's content is asserted below.
            host.Give("/api/orders", "MSH|^~\\&|PF|PFEHR|prineTia|LAB|20240101120000||ORU^R01|PF72|P|2.5.1\rPID|1||MRN72||FUSION^OTTO");
            try
            {
                using (var run = new Hl7Run(Rest("PF-orders", "PracticeFusionOrders", port, "polling_period", "1", "res1_endpoint", "/orders", "res1_method", "GET")))
                {
                    string order = run.OrderText("PF-orders");
                    Assert.Contains("\rPID|1|MRN71|MRN71||FUSION^OLGA", order);
                    // The ORC ordering provider lands in OBR field 16 of the order passed on.
                    Assert.Contains("\rOBR|1|ORD71||LIPID^Lipid panel||||||||||||DR1^WHO^DOC", order);
                    // WaitFor's result is asserted so a missing ACK post fails here rather than at
                    // the index below.
                    Assert.True(WaitFor(() => { lock (acks) return acks.Count > 0; }));
                    string ack = acks[0];
                    Assert.StartsWith("MSH|^~\\&|exampleclinic|EXC003|Practice Fusion|exampleclinic|", ack);
                    Assert.Contains("||ACK^ELINCS^ACK_ELINCS|PF71|P|2.5.1|", ack);
                    // MSA answers with code CA and the order's control ID.
                    Assert.Contains("\rMSA|CA|PF71", ack);
                }
            }
            finally
            {
                host.Stop();
            }
        }
    }
}
