// The host transfer over two host/ processes on one machine's Steam.
using System;
using System.IO;
using Xunit;

namespace Together.Tests
{
    public partial class SteamTests
    {
        [Fact]
        public void HostHandsTheLobbyAndItsSavedExpeditionToAClientWhoAcceptsAndReconnectsToIt()
        {
            string steam = SharedSteam();
            string aliceData = Path.Combine(Path.GetTempPath(), "together-mp-" + Guid.NewGuid().ToString("N"));
            string saves = Path.Combine(aliceData, "save", "multiplayer");
            Directory.CreateDirectory(saves);
            // A saved expedition bigger than several chunks, that doesn't compress.
            var noise = new byte[60000];
            new Random(1).NextBytes(noise);
            File.WriteAllBytes(Path.Combine(saves, "save.sv"), SaveSystem.Zip("{\"biome\":4,\"runSettings\":[],\"noise\":\"" + Convert.ToBase64String(noise) + "\"}"));
            File.WriteAllText(Path.Combine(saves, "mp_rules.json"), "{\"LEVEL\":true,\"RULES\":{\"PLAYER_COUNT_LIMIT\":6},\"MODIFIER\":-1,\"PLRPOS\":{}}");
            try
            {
                using var alice = new HostProcess("--data", aliceData, "--steam", steam, "--steam-host", "AliceGame", "--name", "Alice", "--transfer-with-save", "Bobby", "--frames", "1500");
                Assert.True(alice.WaitFor("Hosting as Alice", 20000), alice.Output);
                using var bobby = new HostProcess("--steam", steam, "--steam-join", "AliceGame", "--name", "Bobby", "--transfer-answer", "accept", "--frames", "1500");
                Assert.True(bobby.WaitFor("Checkpoint verified and staged", 30000), bobby.Output);
                Assert.True(bobby.WaitFor("Hosting as Bobby", 20000), bobby.Output);
                Assert.True(alice.WaitFor("Host transfer complete. Bobby is now hosting.", 20000), alice.Output);
                Assert.True(bobby.WaitFor("Host transfer complete. You are hosting the transferred expedition.", 10000), bobby.Output);
                Assert.Contains("Alice joined (player 1)", bobby.Output);
            }
            finally { try { Directory.Delete(aliceData, true); } catch (IOException) { } }
        }

        [Fact]
        public void AClientWhoDeclinesTheHostRoleLeavesTheOldHostInPlace()
        {
            string steam = SharedSteam();
            using var alice = new HostProcess("--steam", steam, "--steam-host", "AliceGame", "--name", "Alice", "--transfer-to", "Bobby", "--frames", "1500");
            Assert.True(alice.WaitFor("Hosting as Alice", 20000), alice.Output);
            using var bobby = new HostProcess("--steam", steam, "--steam-join", "AliceGame", "--name", "Bobby", "--transfer-answer", "decline", "--frames", "400");
            Assert.True(alice.WaitFor("Recipient declined.", 30000), alice.Output);
            Assert.True(bobby.WaitForExit(20000), bobby.Output);
            Assert.True(alice.WaitFor("Bobby left (player 1)", 10000), alice.Output);
            Assert.DoesNotContain("Hosting as Bobby", bobby.Output);
        }

    }
}
