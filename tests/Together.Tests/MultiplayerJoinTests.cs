using Xunit;

namespace Together.Tests
{
    /// <summary>Players who join a game whose run is being readied or is under way.</summary>
    public class MultiplayerJoinTests
    {
        [Fact]
        public void APlayerWhoJoinsWhileTheGateIsOpenCanReadyAndTheRunStarts()
        {
            // A fresh port for each test lets the tests run without taking over each other's host.
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--frames", "900", "--charselect", "60", "--players", "2");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            // Bob's long --charselect keeps him in the lobby while the host waits on the second of
            // its --players 2.
            using var bob = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--frames", "700", "--charselect", "400");
            // Carol is started only once the host asks for ready-up, so she joins while that gate
            // is open, not before it or after the run has begun.
            Assert.True(host.WaitFor("Ready up to start", 30000), host.Output);
            using var carol = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Carol", "--frames", "500", "--charselect", "150");
            // The failure message puts Carol's output, a "---" line and the host's output
            // together, since the run start depends on both.
            Assert.True(carol.WaitFor("host: run started", 40000), carol.Output + "\n---\n" + host.Output);
            // Carol has already seen the run start by this point, so Bob's shorter 10-second wait
            // only covers his own copy of that message.
            Assert.True(bob.WaitFor("host: run started", 10000), bob.Output);
        }

        [Fact]
        public void APlayerWhoJoinsARunUnderWayPicksASpeciesAndItsWorldLoads()
        {
            int port = HostProcess.FreePort();
            // The short --charselect lets the host start its run alone before Bob exists, so Bob
            // is a late joiner.
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--frames", "700", "--charselect", "20", "--report-players", "650");
            Assert.True(host.WaitFor("host: run started", 30000), host.Output);
            using var bob = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--frames", "500", "--charselect", "150", "--report-players", "450");
            // Three checks in order: Bob is offered a species, the host receives his choice, and
            // only then does Bob see the run start.
            Assert.True(bob.WaitFor("Pick a species, then Join", 30000), bob.Output);
            Assert.True(host.WaitFor("Bob joining as species", 20000), host.Output);
            Assert.True(bob.WaitFor("host: run started", 10000), bob.Output);
            Assert.True(bob.WaitFor("players: Bob", 20000), bob.Output);
            // Bob's player report must show him with a body after the late join.
            Assert.DoesNotContain("(no body)", bob.Output);
        }

        /// <summary>With no checkpoints, the species the host kept when Bob left is what a rejoin takes: no second pick.</summary>
        [Fact]
        public void APlayerWhoRejoinsARunTakesTheSpeciesTheHostKeptWhenTheyLeft()
        {
            int port = HostProcess.FreePort();
            // With SavePlayerState off there is no checkpoint, so the only species Bob can come
            // back with is the one the host kept.
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--rule-off", "SavePlayerState", "--frames", "1500", "--charselect", "20");
            Assert.True(host.WaitFor("host: run started", 30000), host.Output);
            // The first Bob must reach the species prompt and then exit on his own within 30
            // seconds (his --frames is short). The inner using disposes him before the rejoin.
            using (var bob = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--frames", "300", "--charselect", "100"))
                Assert.True(bob.WaitFor("Pick a species", 30000) && bob.WaitForExit(30000), bob.Output);
            // The rejoin waits for the host to register the departure, so the second Bob is a
            // rejoin and not a duplicate name.
            Assert.True(host.WaitFor("Bob left", 20000), host.Output);
            using var again = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--frames", "300", "--menu", "on");
            Assert.True(again.WaitFor("host: run started", 30000), again.Output);
            // The second Bob has no --charselect, and no species prompt may ever appear in his
            // output.
            Assert.DoesNotContain("Pick a species", again.Output);
        }

        [Fact]
        public void WithLateJoinsOffAPlayerWhoJoinsARunUnderWayIsRefusedInWords()
        {
            int port = HostProcess.FreePort();
            // LateJoinAllowed is off and the run has started before Bob connects.
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--rule-off", "LateJoinAllowed", "--frames", "500", "--charselect", "20");
            Assert.True(host.WaitFor("host: run started", 30000), host.Output);
            using var bob = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--frames", "200", "--menu", "on");
            // The refusal must arrive as this exact sentence after "Disconnected: ", and Bob must
            // never see a join confirmation.
            Assert.True(bob.WaitFor("Disconnected: The run has started and the host lets no one join it late.", 30000), bob.Output);
            Assert.DoesNotContain("Joined the game", bob.Output);
        }

        /// <summary>
        /// With a direct run start, Bob joins a run already under way.
        /// </summary>
        [Fact]
        public void AJoinersStartShuttleStandsWhereTheHostsDoes() => BobsShuttleStandsWhereAlicesDoes(false);

        /// <summary>The host announces a lobby start before its own run has loaded: Bob's door moves once the host's arrives.</summary>
        [Fact]
        public void AfterALobbyStartTheShuttleStandsWhereTheHostsDoes() => BobsShuttleStandsWhereAlicesDoes(true);

        /// <summary>
        /// lobbyStart picks one of two flag sets for host and joiner: a 2-player lobby the host
        /// starts after Bob arrives (host waits for "Hosting as Alice"), or a run the host has
        /// started alone (host waits for "host: run started"). The --report-shuttle frame also
        /// differs between the two.
        /// </summary>
        static void BobsShuttleStandsWhereAlicesDoes(bool lobbyStart)
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--frames", "700", "--charselect", lobbyStart ? "60" : "20", "--players", lobbyStart ? "2" : "0", "--report-shuttle", lobbyStart ? "500" : "600");
            Assert.True(host.WaitFor(lobbyStart ? "Hosting as Alice" : "host: run started", 30000), host.Output);
            using var bob = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--frames", lobbyStart ? "600" : "400", "--charselect", lobbyStart ? "200" : "150", "--report-shuttle", lobbyStart ? "450" : "350");
            // Bob's report is awaited first because his comes after his join. The host's is then
            // checked too.
            Assert.True(bob.WaitFor("shuttle: ", 40000), bob.Output);
            Assert.True(host.WaitFor("shuttle: ", 20000), host.Output);
            // "." stops at a line end, so door holds the rest of the host's first "shuttle: door
            // at" line. The empty-string check fails when the host reported none.
            string door = System.Text.RegularExpressions.Regex.Match(host.Output, "shuttle: door at .*").Value;
            Assert.NotEqual("", door);
            // The joiner must print the identical door line, so the position text must match
            // exactly.
            Assert.Contains(door, bob.Output);
        }

        [Fact]
        public void APlayerWhoJoinsARunUnderWayIsOnTheHostsLayer()
        {
            // Alice resumes her saved expedition, two layers down.
            string data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "together-mp-" + System.Guid.NewGuid().ToString("N"));
            // A save at data/save/multiplayer/save.sv, made by SaveSystem.Zip from a JSON object
            // with "biome" set to 2 and an empty "held", is what the host resumes from through
            // --data.
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(data, "save", "multiplayer"));
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(data, "save", "multiplayer", "save.sv"), SaveSystem.Zip("{\"biome\":2,\"held\":[]}"));
            // Both processes are disposed at the end of the try block, before finally deletes the
            // folder. An IOException from that delete is ignored so cleanup cannot fail the test.
            try
            {
                int port = HostProcess.FreePort();
                using var host = new HostProcess("--data", data, "--host", port.ToString(), "--name", "Alice", "--menu", "on", "--resume-on", "Hosting as Alice", "--frames", "800", "--report-layer", "150");
                // The host is checked at depth 2 before Bob joins, so Bob's layer can only come
                // from the host's.
                Assert.True(host.WaitFor("layer: depth 2", 30000), host.Output);
                using var bob = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--frames", "400", "--charselect", "150", "--report-layer", "300");
                // The wait takes any layer line, and the next check requires it to be depth 2, so
                // a wrong depth fails with Bob's output instead of timing out.
                Assert.True(bob.WaitFor("layer: ", 40000), bob.Output);
                Assert.Contains("layer: depth 2", bob.Output);
            }
            finally { try { System.IO.Directory.Delete(data, true); } catch (System.IO.IOException) { } }
        }

        [Fact]
        public void AnAutomaticHostsRunStartsOnceTheOtherPlayerIsReady()
        {
            int port = HostProcess.FreePort();
            // The host has no --charselect, so only the AutoContinue rule, given through --rule,
            // can start the run once Bob is ready.
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--menu", "on", "--rule", "AutoContinue", "--frames", "700");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var bob = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--frames", "500", "--charselect", "100");
            Assert.True(host.WaitFor("host: run started", 30000), host.Output);
            Assert.True(bob.WaitFor("host: run started", 10000), bob.Output);
        }

        [Fact]
        public void ALobbyHandedToAnotherHostKeepsItsName()
        {
            // A unique folder under the temp path is shared by all three processes as their
            // --steam place, so only they see each other's lobbies.
            string steam = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "together-steam-" + System.Guid.NewGuid().ToString("N"));
            // Alice hosts a lobby named AliceGame and is told, through --transfer-to, to hand it
            // to Bobby.
            using var alice = new HostProcess("--steam", steam, "--steam-host", "AliceGame", "--name", "Alice", "--transfer-to", "Bobby", "--frames", "1500");
            Assert.True(alice.WaitFor("Hosting as Alice", 20000), alice.Output);
            using var bobby = new HostProcess("--steam", steam, "--steam-join", "AliceGame", "--name", "Bobby", "--transfer-answer", "accept", "--frames", "1500");
            // Bobby accepts the transfer and must end up hosting under his own name.
            Assert.True(bobby.WaitFor("Hosting as Bobby", 40000), bobby.Output);
            using var carol = new HostProcess("--steam", steam, "--name", "Carol", "--steam-browse", "100");
            // Carol only browses and must exit by herself within 30 seconds. Her listing must
            // still show the name AliceGame, followed by "(2/".
            Assert.True(carol.WaitForExit(30000), carol.Output);
            Assert.Contains("browser: AliceGame (2/", carol.Output);
        }
    }
}
