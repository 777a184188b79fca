/*
 * Tests of the game's session flow, run two ways. Some build a hosted game inside this test
 * process through InHostedGame and call the game's code directly. Others start a host and a client
 * HostProcess with options scheduled by frame number, wait for them to exit or print, and check
 * their printed lines. The in-process tests share one booted game, so InHostedGame puts back the
 * connection, the teammate and the time scale whatever the test does.
 */
using System;
using Host;
using UnityEngine;
using Xunit;

namespace Together.Tests
{
    /// <summary>
    /// The game's flow in a session: the character select gate, the host-only start, cheats turning achievements off,
    /// the fast-forward vote, the main menu's launcher and pause notice.
    /// </summary>
    public class GameFlowTests
    {
        /// <summary>
        /// Boot returns at once after the first call, so every test class in the process shares one
        /// booted game.
        /// </summary>
        public GameFlowTests() => TestGame.Boot();

        /// <summary>A game hosted here with the local player and one teammate.</summary>
        static void InHostedGame(Action<ScavPlayer, ScavPlayer> body)
        {
            // The local player hosts on a free port before entering the world; a false result
            // fails the test before any teammate is made.
            Assert.True(Game.Connect("Alice", "0.0.0.0:" + HostProcess.FreePort(), true));
            Game.EnterWorld();
            var mate = new GameObject("Mate").AddComponent<ScavPlayer>();
            try
            {
                // Gives the teammate a player id different from the local player's, so its votes
                // count as another player's.
                mate.playerId = (knetid)101;
                mate.ApplyNameAndColor("Mate", new Color24(0, 255, 0));
                // The vote tally persists across tests in this process, so it is cleared before
                // each test votes.
                FastForwardVote.Reset();
                body(ScavPlayer.LocalPlayer, mate);
            }
            finally
            {
                // The cleanup runs even when an assertion fails, so the next in-process test
                // starts unconnected at normal speed.
                Net.ShutdownReset();
                UnityEngine.Object.Destroy(mate.gameObject);
                PlayerCamera.main.curTimeScale = PlayerCamera.SpeedType.NORMAL;
                Time.timeScale = 1f;
                // Destroy takes effect only at the end of a frame, so one step lets the teammate's
                // object actually go.
                Frames.Step();
            }
        }

        [Fact]
        public void FastForwardChangesTheSpeedOnlyWhenEveryPlayerVotedTheSameSpeed()
        {
            InHostedGame((local, mate) =>
            {
                PlayerCamera.main.SetTimeScale(PlayerCamera.SpeedType.FAST, true, false);
                // Only the local player has voted; the teammate has not, so the speed stays at 1.
                Assert.Equal(1f, Time.timeScale);
                // A vote for another speed starts the tally again.
                FastForwardVote.ServerRequest(mate.playerId, PlayerCamera.SpeedType.SUPERFAST);
                // The teammate's vote for SUPERFAST differs from the local FAST, so the tally
                // restarts instead of agreeing.
                Assert.Equal(1f, Time.timeScale);
            });
        }

        [Fact]
        public void RunWaitsForAPlayerWhoIsNotReadyAndAClientCannotStartIt()
        {
            int port = HostProcess.FreePort();
            // The host needs two players, and its character select opens at frame 120, after the
            // client tries to continue at frame 60.
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--frames", "300", "--charselect", "120", "--players", "2");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--frames", "300", "--charselect", "40", "--continue", "60");
            // WaitForExit is true only for exit code 0 within the limit; otherwise it kills the
            // process.
            Assert.True(client.WaitForExit(30000), client.Output);
            Assert.True(host.WaitForExit(30000), host.Output);
            Assert.Contains("Waiting for host to pick a run", client.Output);
            Assert.Contains("Only the host can start the game.", client.Output);
            Assert.Contains("Ready up to start", host.Output);
            Assert.DoesNotContain("host: run started", host.Output);
            Assert.DoesNotContain("host: run started", client.Output);
        }

        [Fact]
        public void CheatOnTheHostTurnsAchievementsOffOnTheClient()
        {
            int port = HostProcess.FreePort();
            // The cheat at frame 350 comes after the client has had time to join, so the client
            // must learn of it over the network.
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--rule", "sv_cheats", "--frames", "500", "--cheat", "350");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--frames", "500");
            Assert.True(client.WaitFor("Achievements disabled (multiplayer cheat/save)", 20000), client.Output);
        }

        [Fact]
        public void FastForwardStartsOnBothWhenEveryPlayerVotedForIt()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--frames", "560", "--fast-forward", "500");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            // The client votes at frame 20, long before the host's vote at frame 500; it runs 60
            // frames longer so it is still connected when the speed changes.
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--frames", "620", "--fast-forward", "20");
            Assert.True(host.WaitFor("Bob 想要快进", 20000), host.Output + "\n---\n" + client.Output);
            Assert.True(host.WaitForExit(20000), host.Output);
            Assert.Contains("所有玩家同意，快进", host.Output);
            Assert.Contains("host: time scale 2", host.Output);
            Assert.True(client.WaitForExit(20000), client.Output);
            Assert.Contains("host: time scale 2", client.Output);
        }

        [Fact]
        public void MainMenuShowsTheModsLauncherAndBuildsThePauseNotice()
        {
            Game.MainMenu();
            // Steps up to 200 frames until the menu has created its multiplayer button.
            Assert.True(Frames.RunUntil(() => UIManager.MP_MENU_BUTTON != null, 200));
            Frames.Step();
            // CulMpMenu, added at start, hides the menu's multiplayer button (it draws its own launcher instead).
            Assert.False(UIManager.MP_MENU_BUTTON.activeSelf);
            // UIManager's menu-load message reaches NewNewMultiplayerUI, which builds the notice shown while the host pauses;
            // on the menu it stays hidden.
            Frames.Step();
            Assert.False(UIManager.modPauseTextObj.activeSelf);
        }
    }
}
