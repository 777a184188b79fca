using System.Linq;
using Xunit;

namespace Together.Tests
{
    /// <summary>Host authority over traders and traps (issue 6): two host/ processes, and the claim rules they rest on.</summary>
    public class AuthorityTradersTests
    {
        public AuthorityTradersTests() => TestGame.Boot();

        static string Last(HostProcess p, string prefix) => p.Output.Split('\n').Last(l => l.StartsWith(prefix));

        /// <summary>
        /// The host places a trader; the client sees the stock and reputation the host rolled, hugs, sells, buys, threatens
        /// it hostile, takes its blow and rests: the host applies each and both end with the same trader and the same body.
        /// </summary>
        [Fact]
        public void TheClientsTradesAreAppliedByTheHostAndTheTradersBlowHurtsOnlyTheClient()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--world", "on", "--frames", "760", "--trader", "60", "--drop", "70", "--report-trader", "70", "--report-trader", "700", "--report-muscle", "700", "--report-health", "700");
            Assert.True(host.WaitFor("trader: placed True", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "1000",
                "--trade", "80", "--report-trader", "100", "--hug", "110", "--sell", "120", "--buy", "130", "--threaten", "140", "--threaten", "150",
                "--threaten", "160", "--threaten", "170", "--trader-swing", "230", "--rest", "250", "--report-trader", "330", "--report-muscle", "330", "--report-health", "330");
            Assert.True(client.WaitFor("health: Bob", 30000), client.Output);
            Assert.True(host.WaitFor("health: Bob", 20000), host.Output);

            string First(HostProcess p) => p.Output.Split('\n').First(l => l.StartsWith("trader: character"));
            Assert.Equal(First(host), First(client));
            string after = Last(host, "trader: character");
            Assert.Equal(after, Last(client, "trader: character"));
            Assert.Contains("hostility 100.0 hug True given ", after);
            Assert.Contains(":bought", after);
            Assert.Contains("rope:10:offered", after);

            Assert.Equal(Last(host, "muscle: Bob"), Last(client, "muscle: Bob"));
            Assert.NotEqual("muscle: Bob 1500", Last(host, "muscle: Bob"));
            Assert.Contains(" sleep 1 ", Last(host, "health: Bob"));
            Assert.Contains(" sleep 1 ", Last(client, "health: Bob"));
            Assert.Contains("muscle: Alice 1500", host.Output);
            Assert.Contains("muscle: Alice 1500", client.Output);
        }

        /// <summary>The client's foot springs the host's bear trap: only the client's body is hurt, as the host decided, and the trap is shut on both.</summary>
        [Fact]
        public void ABearTrapTheClientSetsOffIsClaimedToTheHostWhichPublishesTheHurt()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--world", "on", "--frames", "560", "--trap", "60", "--report-trap", "500", "--report-muscle", "500");
            Assert.True(host.WaitFor("trap: placed True", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "1000",
                "--report-trap", "80", "--step-trap", "120", "--report-trap", "300", "--report-muscle", "300");
            Assert.True(client.WaitFor("trap: stepped", 30000), client.Output);
            Assert.True(host.WaitFor("muscle: Bob", 20000), host.Output);
            Assert.True(client.WaitFor("muscle: Bob", 20000), client.Output);

            Assert.Contains("trap: activated False", client.Output);
            Assert.Contains("trap: activated True", host.Output);
            Assert.Equal(Last(host, "muscle: Bob"), Last(client, "muscle: Bob"));
            Assert.NotEqual("muscle: Bob 1500", Last(host, "muscle: Bob"));
            Assert.Contains("muscle: Alice 1500", host.Output);
        }
    }
}
