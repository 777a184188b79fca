/*
 * Starts host processes against a shared Steam folder and checks lobbies, joining, leaving, pings
 * and the names a lobby browser lists. It then tests the checkpoint archive of a host transfer
 * in-process: building, staging, validating and installing it, and the archives staging refuses.
 * Each test gets its own Steam folder, and every process is disposed through using.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json.Linq;
using Steamworks;
using Xunit;

namespace Together.Tests
{
    /// <summary>Two or three host/ processes on one machine's Steam (a shared folder): lobbies, the Steam transport, pings.</summary>
    public partial class SteamTests
    {
        /// <summary>
        /// A fresh GUID on each call keeps one test's lobbies and users apart from those of every
        /// other test.
        /// </summary>
        static string SharedSteam() => Path.Combine(Path.GetTempPath(), "together-steam-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void ClientJoinsAGameHostedOverSteamThroughItsLobbyAndLeaves()
        {
            string steam = SharedSteam();
            // The client's 100 frames against the host's 600 let the client exit first, which the
            // test waits for before expecting the host to report that Bobby left.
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
        public void ClientOfASteamGameWhoseHostLeavesIsToldSo()
        {
            string steam = SharedSteam();
            // The frame counts are the other way round here: the host's 300 end well before the
            // client's 1500, so the client is still running to report the host's departure.
            using var host = new HostProcess("--steam", steam, "--steam-host", "AliceGame", "--name", "Alice", "--frames", "300");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--steam", steam, "--steam-join", "AliceGame", "--name", "Bobby", "--frames", "1500");
            Assert.True(client.WaitFor("Joined the game as player 1", 20000), client.Output);
            Assert.True(host.WaitForExit(20000), host.Output);
            Assert.True(client.WaitFor("Disconnected: The host left.", 10000), client.Output);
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
                // The test does not fix Alice's player limit, so the total is matched as any
                // number; her running game answers, so a ping in milliseconds is shown.
                Assert.Matches(@"browser: AliceGame \(1/\d+\) ping \d+ ms", browser.Output);
                // The 4 is the size the Ghost lobby was created with, and the dash stands where no
                // ping came back.
                Assert.Contains("browser: GhostGame (1/4) ping -", browser.Output);
            }
            finally
            {
                // Shutting down and resetting even on failure keeps later tests in this process
                // from running as Ghost.
                SteamAPI.Shutdown();
                SteamLoopback.Configure(null, null);
            }
        }

        [Fact]
        public void SteamLobbyWithABlockedWordInItsNameIsListedUnderTheSafeName()
        {
            string steam = SharedSteam();
            using var host = new HostProcess("--steam", steam, "--steam-host", "Sh1t Hole", "--name", "Alice", "--frames", "600");
            Assert.True(host.WaitFor("Steam lobby", 20000) && host.WaitFor("open", 5000), host.Output);
            using var browser = new HostProcess("--steam", steam, "--name", "Carol", "--steam-browse", "60");
            Assert.True(browser.WaitForExit(30000), browser.Output);
            // The host's lobby name contains a blocked word, so the browser lists the replacement
            // name instead, with the player count still after it.
            Assert.Contains("browser: Expedition Redacted (1/", browser.Output);
        }

        // ---- host transfer: the checkpoint archive ----

        static string Expedition()
        {
            // Lays out a saved expedition in a temporary mpsave folder: rules with LEVEL true and
            // a position for player 1, and a zipped biome 2 save in a STEAM_ folder for each of
            // players 1 and 2.
            string root = Path.Combine(Path.GetTempPath(), "together-transfer-" + Guid.NewGuid().ToString("N"), "mpsave");
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "mp_rules.json"), "{\"LEVEL\":true,\"RULES\":{},\"MODIFIER\":3,\"PLRPOS\":{\"1\":[0,0]}}");
            foreach (ulong id in new ulong[] { 1, 2 })
            {
                Directory.CreateDirectory(Path.Combine(root, "STEAM_" + id));
                File.WriteAllBytes(Path.Combine(root, "STEAM_" + id, "save.sv"), SaveSystem.Zip("{\"biome\":2,\"who\":" + id + "}"));
            }
            return root;
        }

        [Fact]
        public void NextLayerCheckpointIsBuiltStagedCheckedAndInstalledKeepingThePreviousSave()
        {
            string root = Expedition(), id = Guid.NewGuid().ToString("N");
            // The checks below pin what 2 and 3 mean here: validating with 1 in place of 2 throws,
            // after install the root save equals STEAM_2's, and STEAM_1's save reads biome 3.
            byte[] archive = TransferArchive.Build(root, 2, 3, new ulong[] { 1, 2 });
            string stage = TransferArchive.Stage(archive, root, id);
            TransferArchive.ValidateCheckpoint(stage, 2, 3, new ulong[] { 1, 2 });
            Assert.Throws<InvalidDataException>(() => TransferArchive.ValidateCheckpoint(stage, 1, 3, new ulong[] { 1, 2 }));
            // Install replaces the expedition in root but keeps the old one in the transfer's
            // recovery folder, so LEVEL reads false in root and still true in previous-save.
            TransferArchive.Install(stage, root, id);
            Assert.Equal(File.ReadAllBytes(Path.Combine(root, "STEAM_2", "save.sv")), File.ReadAllBytes(Path.Combine(root, "save.sv")));
            Assert.Equal(3, TransferArchive.ReadSave(Path.Combine(root, "STEAM_1", "save.sv")).Value<int>("biome"));
            Assert.False(JObject.Parse(File.ReadAllText(Path.Combine(root, "mp_rules.json"))).Value<bool>("LEVEL"));
            string previous = Path.Combine(TransferArchive.RecoveryFolder(root, id), "previous-save", "mp_rules.json");
            Assert.True(JObject.Parse(File.ReadAllText(previous)).Value<bool>("LEVEL"));
        }

        /// <summary>
        /// Builds a zip with a single entry holding "{}" under the given path. The archive is
        /// disposed before ToArray so its central directory gets written, and leaveOpen keeps the
        /// memory stream readable.
        /// </summary>
        static byte[] Zip(string entry)
        {
            using var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            using (var s = zip.CreateEntry(entry).Open()) s.Write(Encoding.UTF8.GetBytes("{}"));
            return ms.ToArray();
        }

        [Fact]
        public void StagingRefusesPathsOutsideTheCheckpointOversizedArchivesAndASecondStagingOfOneTransfer()
        {
            string root = Expedition();
            // Refused in turn: an entry that climbs out with "..", a player folder named
            // STEAM_007, an archive one byte over MaxBytes, and a transfer id that is not a GUID
            // string.
            Assert.Throws<InvalidDataException>(() => TransferArchive.Stage(Zip("../evil.txt"), root, Guid.NewGuid().ToString("N")));
            Assert.Throws<InvalidDataException>(() => TransferArchive.Stage(Zip("STEAM_007/save.sv"), root, Guid.NewGuid().ToString("N")));
            Assert.Throws<InvalidDataException>(() => TransferArchive.Stage(new byte[TransferArchive.MaxBytes + 1], root, Guid.NewGuid().ToString("N")));
            Assert.Throws<InvalidDataException>(() => TransferArchive.Stage(Zip("mp_rules.json"), root, "not-a-transfer-id"));
            string id = Guid.NewGuid().ToString("N");
            byte[] archive = TransferArchive.Build(root, 1, 3, new ulong[] { 1, 2 });
            TransferArchive.Stage(archive, root, id);
            // A real archive stages once under a given id; staging it again under the same id
            // fails with IOException, not InvalidDataException.
            Assert.Throws<IOException>(() => TransferArchive.Stage(archive, root, id));
        }
    }
}
