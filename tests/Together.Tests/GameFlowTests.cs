using System;
using System.Collections.Generic;
using Host;
using UnityEngine;
using Xunit;

namespace Together.Tests
{
    /// <summary>The game's flow in a session: the fast-forward vote.</summary>
    public class GameFlowTests
    {
        public GameFlowTests() => TestGame.Boot();

        /// <summary>A game hosted here with the local player and one teammate.</summary>
        static void InHostedGame(Action<ScavPlayer, ScavPlayer> body)
        {
            Assert.True(Game.Connect("Alice", "0.0.0.0:" + HostProcess.FreePort(), true));
            Game.EnterWorld();
            var players = new List<ScavPlayer>();
            try
            {
                foreach (string name in new[] { "Alice", "Mate" })
                {
                    var plr = new GameObject(name).AddComponent<ScavPlayer>();
                    plr.playerId = (knetid)(players.Count == 0 ? 0 : 101);
                    plr.IsLocal = plr.IsHost = players.Count == 0;
                    if (plr.IsLocal) ScavPlayer.LocalPlayer = plr;
                    plr.ApplyNameAndColor(name, new Color24(0, 255, 0));
                    players.Add(plr);
                }
                FastForwardVote.Reset();
                body(players[0], players[1]);
            }
            finally
            {
                Net.ShutdownReset();
                foreach (ScavPlayer plr in players) UnityEngine.Object.Destroy(plr.gameObject);
                PlayerCamera.main.curTimeScale = PlayerCamera.SpeedType.NORMAL;
                Time.timeScale = 1f;
                Frames.Step();
            }
        }

        [Fact]
        public void FastForwardChangesTheSpeedOnlyWhenEveryPlayerVotedTheSameSpeed()
        {
            InHostedGame((local, mate) =>
            {
                PlayerCamera.main.SetTimeScale(PlayerCamera.SpeedType.FAST, true, false);
                Assert.Equal(1f, Time.timeScale);
                // A vote for another speed starts the tally again.
                FastForwardVote.ServerRequest(mate.playerId, PlayerCamera.SpeedType.SUPERFAST);
                Assert.Equal(1f, Time.timeScale);
                PlayerCamera.main.SetTimeScale(PlayerCamera.SpeedType.SUPERFAST, true, false);
                Assert.Equal(4f, Time.timeScale);
                Assert.Equal(PlayerCamera.SpeedType.SUPERFAST, PlayerCamera.main.curTimeScale);
            });
        }
    }
}
