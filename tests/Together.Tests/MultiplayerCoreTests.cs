/*
 * End-to-end tests of a multiplayer session. Each test starts a host and usually a client as
 * separate HostProcess runs on a free local port, then checks the lines they print. The tests
 * cover joining and leaving, bodies seen and moved on both sides, layer changes, cheats and
 * achievements under the host's rules, name tags, amputation, saved player state and a failed
 * join. Where a client joins, it is started only after the host has printed a line showing it is
 * ready, so the join cannot come before the host is listening. X pulls a player's x position out
 * of a "players:" report for the movement tests.
 */
using Xunit;

namespace Together.Tests
{
    public class MultiplayerCoreTests
    {
        [Fact]
        public void ClientJoinsTheHostAndLeaves()
        {
            int port = HostProcess.FreePort();
            // The host's 400 frames outlast the client's 100, so the host is still running to see
            // Bob leave.
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--frames", "400");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--frames", "100");
            // The first player to join is numbered 1, as both sides report.
            Assert.True(client.WaitFor("Joined the game as player 1", 20000), client.Output);
            Assert.True(host.WaitFor("Bob joined (player 1)", 10000), host.Output);
            Assert.True(client.WaitForExit(20000), client.Output);
            Assert.True(host.WaitFor("Bob left (player 1)", 10000), host.Output);
        }

        [Fact]
        public void EachPlayersBodyAppearsOnTheOtherSideAndFollowsItsMoves()
        {
            int port = HostProcess.FreePort();
            // Both sides walk, the host from frame 30 and the client from frame 10, and each
            // reports the players it sees later on.
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--frames", "360", "--walk", "30", "--report-players", "270");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--frames", "300", "--walk", "10", "--report-players", "200");
            Assert.True(client.WaitFor("players: Bob", 30000), client.Output);
            Assert.True(host.WaitFor("players: Bob", 30000), host.Output);
            // Both processes list the host as id 0 and Bob as id 1.
            foreach (var side in new[] { host, client })
            {
                Assert.Contains("Player joined: Alice (id 0, host", side.Output);
                Assert.Contains("Player joined: Bob (id 1", side.Output);
            }
            // Both walked right from 0: each side sees the other's body away from where it started.
            Assert.True(X(client.Output, "Alice") > 1f, client.Output);
            // If no report line was found, X returns NaN, and NaN > 1f is false, so a missing
            // report fails here as well.
            Assert.True(X(host.Output, "Bob") > 1f, host.Output);
        }

        [Fact]
        public void AfterAClientWalksAndStopsItsBodyStandsAtOnePlaceOnEverySide()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--players", "2", "--frames", "520", "--report-players", "420");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--players", "2", "--frames", "600", "--walk", "10", "--stop", "310", "--report-players", "400");
            Assert.True(client.WaitFor("players: Bob", 40000), client.Output);
            Assert.True(host.WaitFor("players: Bob", 20000), host.Output);
            // About 300 frames of walking (60 units), and both sides have the body at one place.
            Assert.InRange(X(client.Output, "Bob"), 54f, 66f);
            // The two printed positions must match exactly as parsed, not just be close.
            Assert.Equal(X(host.Output, "Bob"), X(client.Output, "Bob"));
        }

        [Fact]
        public void AnAutomaticHostAtTheLayerExitGoesOnOneLayerAndStartsItAtItsStart()
        {
            // With AutoContinue on, the host exits the layer at frame 20 and reports it from frame
            // 10.
            using var host = new HostProcess("--host", HostProcess.FreePort().ToString(), "--name", "Alice", "--world", "on", "--rule", "AutoContinue",
                "--exit-layer", "20", "--report-layer", "10", "--frames", "250");
            Assert.True(host.WaitForExit(60000), host.Output);
            // Exactly one layer on is expected: depth 1 appears and depth 2 never does.
            Assert.Contains("layer: depth 1,", host.Output);
            Assert.DoesNotContain("layer: depth 2,", host.Output);
        }

        [Fact]
        public void CheatsFollowTheHostsRulesAndAPlayerWhoJoinsAfterACheatHasAchievementsOff()
        {
            int port = HostProcess.FreePort();
            // sv_cheats lets the host's cheat at frame 5 go through. The client waits for its ">
            // god" echo so that Bob joins after a cheat.
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--rule", "sv_cheats", "--cheat", "5", "--frames", "600");
            Assert.True(host.WaitFor("> god", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--players", "2", "--cheat", "50", "--frames", "100");
            // sv_cheats lets the host cheat; a client's cheat needs AllowClientCheatCommands too.
            Assert.True(client.WaitFor("Cheats are disabled.", 30000), client.Output);
            // Joining after the host's cheat turns Bob's achievements off.
            Assert.Contains("Achievements disabled (multiplayer cheat/save)", client.Output);
            // The host's own cheat is never refused.
            Assert.DoesNotContain("Cheats are disabled.", host.Output);
        }

        [Fact]
        public void AfterLeavingAGameWithoutCheatsTheConsoleCheatsAgain()
        {
            int port = HostProcess.FreePort();
            // The host stops after 150 frames, ending the session while the client still runs. The
            // client's cheat at 20 falls inside the game, and its cheat at 300 falls after it.
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--players", "2", "--frames", "150");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--players", "2", "--cheat", "20", "--cheat", "300", "--frames", "400");
            Assert.True(client.WaitForExit(40000), client.Output);
            // halves[0] is the output before the first end marker and halves[^1] the output after
            // the last one.
            string[] halves = client.Output.Split("Multiplayer session ended");
            Assert.Contains("Cheats are disabled.", halves[0]);
            // Once the session has ended, the console's cheat works again.
            Assert.Contains("> god", halves[^1]);
            Assert.DoesNotContain("Cheats are disabled.", halves[^1]);
        }

        [Fact]
        public void WithNameTagsOffAClientShowsTheHostsNameOnlyInTheTeammateList()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--rule-off", "EnableNametags", "--players", "2", "--frames", "300");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--players", "2", "--screen", "100", "--frames", "150");
            Assert.True(client.WaitFor("screen@", 30000), client.Output);
            // Exactly one "screen@N: Alice" line is expected. It comes from the teammate list,
            // since name tags are off; the \n in the pattern requires the whole line to be just
            // the name.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(client.Output, "screen@\\d+: Alice\n"));
        }

        [Fact]
        public void AHealthyArmOfAPlayerCannotBeSawnOffUnlessTheRuleAllowsIt()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--world", "on", "--frames", "700", "--players", "2", "--report-health", "400");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            // The client tries an amputation at frame 100, and both sides report health at 400.
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "500", "--players", "2", "--amputate", "100", "--report-health", "400");
            // Alice is reported untouched, with blood 100 and off 0, on both the host and the
            // client.
            Assert.True(host.WaitFor("health: Alice blood 100 bleed 0.0 pain 0 broken 0 off 0 ", 30000), host.Output);
            Assert.True(client.WaitFor("health: Alice blood 100 bleed 0.0 pain 0 broken 0 off 0 ", 30000), client.Output);
        }

        [Fact]
        public void WithSavePlayerStateOffAPlayerWhoLeavesAndJoinsAgainGetsNothingBackFromACheckpoint()
        {
            int port = HostProcess.FreePort();
            // SavePlayerState is off, and the host drops a rock at frame 20 for Bob to pick up.
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--rule-off", "SavePlayerState", "--world", "on", "--frames", "1000", "--drop-item", "20");
            Assert.True(host.WaitFor("items: dropped rock", 20000), host.Output);
            // The using block disposes the first client before Bob joins again under the same
            // name.
            using (var first = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "250", "--pick-up", "120", "--report-items", "150"))
            {
                Assert.True(first.WaitFor(": rock held by Bob", 30000), first.Output);
                Assert.True(first.WaitForExit(30000), first.Output);
            }
            using var again = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "300", "--report-items", "150");
            Assert.True(again.WaitForExit(40000), again.Output);
            Assert.Contains("Joined the game as player", again.Output);
            // After joining again, Bob holds nothing from before.
            Assert.DoesNotContain(": rock held by Bob", again.Output);
        }

        private static float X(string output, string name)
        {
            // The capture is the first non-space token after "players: <name> ", taken from the
            // first matching line only. It is parsed with the invariant culture so that "." reads
            // as the decimal point whatever the machine's locale, and NaN is returned when there
            // is no match.
            var m = System.Text.RegularExpressions.Regex.Match(output, "players: " + name + " (\\S+) ");
            return m.Success ? float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : float.NaN;
        }

        [Fact]
        public void JoiningAPortWithNoGameEndsWithTheDisconnectMessage()
        {
            // Nothing listens on the free port, so the join can only fail. The client must print
            // the disconnect reason and then exit by itself.
            using var client = new HostProcess("--join", HostProcess.FreePort().ToString(), "--address", "127.0.0.1", "--name", "Bob", "--frames", "500");
            Assert.True(client.WaitFor("Disconnected: ConnectionFailed", 20000), client.Output);
            Assert.True(client.WaitForExit(20000), client.Output);
        }
    }
}
