using Xunit;

namespace Together.Tests
{
    /// <summary>The game's flow in a session: the fast-forward vote.</summary>
    public class GameFlowTests
    {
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
