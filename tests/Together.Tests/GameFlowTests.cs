using Xunit;

namespace Together.Tests
{
    /// <summary>The game's flow in a session: the character select gate, cheats and achievements, the fast-forward vote.</summary>
    public class GameFlowTests
    {
        [Fact]
        public void RunStartsOnBothOnceEveryPlayerIsReady()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--frames", "450", "--charselect", "60");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--frames", "450", "--charselect", "200");
            Assert.True(host.WaitFor("Ready up to start", 20000), host.Output);
            Assert.True(host.WaitFor("All ready - starting", 20000), host.Output + "\n---\n" + client.Output);
            Assert.True(host.WaitFor("host: run started", 10000), host.Output);
            Assert.True(client.WaitFor("host: run started", 10000), client.Output);
        }

        [Fact]
        public void RunWaitsForAPlayerWhoIsNotReadyAndAClientCannotStartIt()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--frames", "300", "--charselect", "120");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--frames", "300", "--charselect", "40", "--continue", "60");
            Assert.True(client.WaitForExit(30000), client.Output);
            Assert.Contains("Only the host can start the game.", client.Output);
            Assert.True(host.WaitForExit(30000), host.Output);
            Assert.Contains("Waiting for host to pick a run", client.Output);
            Assert.Contains("Ready up to start", host.Output);
            Assert.DoesNotContain("host: run started", host.Output);
            Assert.DoesNotContain("host: run started", client.Output);
        }

        [Fact]
        public void CheatOnTheHostTurnsAchievementsOffOnTheClient()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--frames", "250", "--cheat", "150");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--frames", "300");
            Assert.True(client.WaitFor("Achievements disabled (multiplayer cheat/save)", 20000), client.Output);
        }

        [Fact]
        public void FastForwardStartsWhenEveryPlayerVotedForIt()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--frames", "260", "--fast-forward", "200");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--frames", "400", "--fast-forward", "20");
            Assert.True(host.WaitFor("Bob 想要快进", 20000), host.Output + "\n---\n" + client.Output);
            Assert.True(host.WaitForExit(20000), host.Output);
            Assert.Contains("所有玩家同意，快进", host.Output);
            Assert.Contains("host: time scale 2", host.Output);
            Assert.True(client.WaitForExit(20000), client.Output);
            Assert.Contains("host: time scale 2", client.Output);
        }

        [Fact]
        public void FastForwardWaitsWhileAPlayerHasNotVoted()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--frames", "250", "--fast-forward", "150");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--frames", "400");
            Assert.True(host.WaitForExit(20000), host.Output);
            Assert.Contains("Alice 想要快进", host.Output);
            Assert.Contains("host: time scale 1", host.Output);
            Assert.True(client.WaitForExit(20000), client.Output);
            Assert.Contains("host: time scale 1", client.Output);
        }
    }
}
