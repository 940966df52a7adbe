// Rules the ASTM translators share: the link outlives a message the translator cannot
// take, UploadOnly refuses orders, and Auto orders kept on disk go out after a restart.
using System.Linq;
using System.Threading;
using prineTia.Framework;
using Xunit;
using static prineTia.Tests.EngineRun;

namespace prineTia.Tests.Translators.Astm1
{
    /// <summary>
    /// Each test starts a full engine with translator module T through AstmRun and drives it from
    /// both ends. An instrument socket sends ASTM records, and the data server sends orders and
    /// collects results and status reports. Results, Status and Next each remove the first matching
    /// message from the shared received list, so every assertion consumes the next message of its
    /// type.
    /// </summary>
    public class AstmRuleTests
    {
        [Fact]
        public void AMessageTheTranslatorCannotTakeIsDroppedAndTheLinkGoesOn()
        {
            using (var run = new AstmRun("BioRadD10", null))
            {
                run.Send("H|\\^&|||D-10", "P|1", "O|1|BAD||^^^A1c", "R|1|^^^A1c|5.6|%", "L|1|N");
                // The engine logs the exception the translator throws on this message.
                Assert.True(run.Logged("Exception from OnAstmMessageReceived"));
                run.Send("H|\\^&|||D-10", "O|1|NOPATIENT||^^^A1c", "R|1|^^^A1c^1|5.6|%", "L|1|N");     // an order with no patient to hang on
                run.Send("H|\\^&|||D-10", "P|1", "O|1|GOOD||^^^A1c", "R|1|^^^A1c^1|5.6|%", "L|1|N");
                // Results takes the first results message, so finding GOOD there also shows the
                // two earlier messages posted none; record 2 is the order.
                Assert.StartsWith("O|1|GOOD|", run.Results()[2]);
            }
        }

        [Fact]
        public void UploadOnlyRefusesOrdersWithAnErrorStatus()
        {
            string[] others = { "Obvelio", "Pentra60", "DSX" };
            // Three more modules, each on its own free port and set to UploadOnly, so that
            // together with T four modules get the same order.
            var sql = others.SelectMany(name => new[] { Module(name, name, name, "ServerSocket", "port_number", FreePort().ToString()),
                "insert into param values ('" + name + "', 'download_type', 'UploadOnly', '')" }).ToArray();
            using (var run = new AstmRun("Excell22", "UploadOnly", sql))
            {
                run.Next<xwmDeviceInfo>();
                foreach (string name in others.Concat(new[] { "T" }))
                    run.Server.SendOrder(Uid(name), "H|\\^&\rP|1\rO|1|S1||^^^GLU\rL|1|N\r");
                // One Error status for each of the four orders.
                for (int i = 0; i < 4; i++)
                    Assert.Equal(kvStatusCode.Error, run.Status().StatusCode);
            }
        }

        [Fact]
        public void AutoOrdersKeptOnDiskGoOutAfterARestart()
        {
            using (var run = new AstmRun("Pentra60", "Auto"))
            {
                run.Next<xwmDeviceInfo>();
                run.Order("H|\\^&", "P|1||LAB1||Poe^Max", "O|1|S1313||^^^DIF", "L|1|N");
                // The sleep gives the engine time to store the order before it stops.
                Thread.Sleep(1000);
                run.Restart();
                // After Restart the instrument reconnects on first use and receives the stored
                // order, whose record 2 is the order record.
                Assert.Equal("O|1|S1313||^^^DIF", run.Receive()[2]);
                Assert.Equal(kvStatusCode.Success, run.Status().StatusCode);
            }
        }
    }
}
