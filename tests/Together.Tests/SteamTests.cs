using System;
using System.IO;
using Steamworks;
using Xunit;

namespace Together.Tests
{
    /// <summary>Two or three host/ processes on one machine's Steam (a shared folder): lobbies, the Steam transport, pings.</summary>
    public class SteamTests
    {
        static string SharedSteam() => Path.Combine(Path.GetTempPath(), "together-steam-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void ClientJoinsAGameHostedOverSteamThroughItsLobbyAndLeaves()
        {
            string steam = SharedSteam();
            using var host = new HostProcess("--steam", steam, "--steam-host", "AliceGame", "--name", "Alice", "--frames", "600");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            Assert.True(host.WaitFor("open", 5000), host.Output);
            using var client = new HostProcess("--steam", steam, "--steam-join", "AliceGame", "--name", "Bobby", "--frames", "100");
            Assert.True(client.WaitFor("Joined the game as player 1", 20000), client.Output);
            Assert.Contains("Entered the Steam lobby of Alice", client.Output);
            Assert.True(host.WaitFor("Bobby joined (player 1)", 10000), host.Output);
            Assert.True(client.WaitForExit(20000), client.Output);
            Assert.True(host.WaitFor("Bobby left (player 1)", 10000), host.Output);
        }

        [Fact]
        public void BrowserShowsAPingForALobbyWhoseOwnerAnswersAndNoneForOneThatDoesNot()
        {
            string steam = SharedSteam();
            using var host = new HostProcess("--steam", steam, "--steam-host", "AliceGame", "--name", "Alice", "--frames", "1000");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            // A Steam user in a lobby of their own who runs no game: nothing answers on the ping port.
            SteamLoopback.Configure(steam, "Ghost");
            try
            {
                Assert.True(SteamAPI.Init());
                CSteamID lobby = new CSteamID(SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypePublic, 4).m_SteamAPICall);
                SteamMatchmaking.SetLobbyData(lobby, "name", "GhostGame");
                using var browser = new HostProcess("--steam", steam, "--name", "Carol", "--steam-browse", "150");
                Assert.True(browser.WaitForExit(30000), browser.Output);
                Assert.Matches(@"browser: AliceGame \(1/\d+\) ping \d+ ms", browser.Output);
                Assert.Contains("browser: GhostGame (1/4) ping -", browser.Output);
            }
            finally
            {
                SteamAPI.Shutdown();
                SteamLoopback.Configure(null, null);
            }
        }
    }
}
