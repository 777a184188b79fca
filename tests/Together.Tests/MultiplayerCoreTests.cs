using Xunit;

namespace Together.Tests
{
    public class MultiplayerCoreTests
    {
        [Fact]
        public void ClientJoinsTheHostAndLeaves()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--frames", "400");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--frames", "100");
            Assert.True(client.WaitFor("Joined the game as player 1", 20000), client.Output);
            Assert.True(host.WaitFor("Bob joined (player 1)", 10000), host.Output);
            Assert.True(client.WaitForExit(20000), client.Output);
            Assert.True(host.WaitFor("Bob left (player 1)", 10000), host.Output);
        }

        [Fact]
        public void JoiningAPortWithNoGameEndsWithTheDisconnectMessage()
        {
            using var client = new HostProcess("--join", HostProcess.FreePort().ToString(), "--address", "127.0.0.1", "--name", "Bob", "--frames", "500");
            Assert.True(client.WaitFor("Disconnected: ConnectionFailed", 20000), client.Output);
            Assert.True(client.WaitForExit(20000), client.Output);
        }
    }
}
