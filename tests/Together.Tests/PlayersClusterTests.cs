// Tests of the parts that came in with the classes of several areas (SyncInfo, Lang, the endings).
using System;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace Together.Tests
{
    public partial class PlayersTests
    {
        [Fact]
        public void AHeadPatRubbedForThreeSecondsLiftsTheFriendsMoodOnTheHostOncePerCooldown()
        {
            Game.EnterWorld();
            Hosted(() =>
            {
                NetBody me = Player("Alice", 0, true), friend = Player("Bob", 1, false);
                try
                {
                    Body b = friend.body;
                    b.happiness = 0f;
                    Assert.True(Rub(me, friend));
                    // A second pat within five minutes plays the effects but gives no more mood.
                    Assert.True(Rub(me, friend));
                    Assert.Equal(10f, b.happiness, 3);
                }
                finally { Forget(me, friend); Input.Release(KeyCode.Mouse0); Frames.Step(); }
            });
        }

        /// <summary>Opens the head-pat on the friend and rubs the head, moving the mouse each frame, until the session closes.</summary>
        static bool Rub(NetBody me, NetBody friend)
        {
            friend.body.transform.position = me.body.transform.position + new Vector3(1f, 0f, 0f);
            HeadpatSession.Request(me, friend);
            Assert.True(HeadpatSession.Open);
            Input.Press(KeyCode.Mouse0);
            int frames = 0;
            for (; HeadpatSession.Open && frames < 600; frames++)
            {
                Input.mousePosition = new Vector3(Screen.width * 0.5f + (frames % 2 == 0 ? -30f : 30f), Screen.height * 0.45f, 0f);
                Frames.Step();
            }
            Input.Release(KeyCode.Mouse0);
            Frames.Step();
            // At 50 frames a second the rub takes three seconds: about 150 frames.
            return !HeadpatSession.Open && frames >= 140 && frames < 600;
        }

        [Fact]
        public void WithTheHostDeadAPlayerAtTheExitContinuesOrSavesForTheGroup()
        {
            Body mine = Game.EnterWorld();
            var world = new GameObject("World").AddComponent<WorldGeneration>();
            world.savePanel = new GameObject("SavePanel");
            Hosted(() =>
            {
                NetBody me = Player("Alice", 0, true), friend = Player("Bob", 1, false);
                try
                {
                    mine.transform.position = new Vector3(0f, -world.halfHeight + 1f, 0f);
                    friend.body.transform.position = new Vector3(2f, -world.halfHeight + 1f, 0f);
                    Frames.Step();
                    Frames.Step();

                    // While the host lives, the command does nothing.
                    ServerMain.ServerCustomCommandsDict["layer_continue"](friend.plr, "layer_continue", new[] { "layer_continue" });
                    Frames.Step();
                    Assert.Equal(0, world.biomeDepth);

                    mine.alive = false;
                    Frames.Step();
                    ServerMain.ServerCustomCommandsDict["layer_save"](friend.plr, "layer_save", new[] { "layer_save" });
                    Assert.Equal(1, world.saves);
                }
                finally { mine.alive = true; Forget(me, friend); }
            });
            UnityEngine.Object.DestroyImmediate(world.gameObject);
        }

        [Fact]
        public void InMultiplayerTheTutorialSkipsItsCoursePicker()
        {
            Game.EnterWorld();
            Hosted(() =>
            {
                var picker = new GameObject("CourseSelect");
                var tutorial = new GameObject("Tutorial").AddComponent<TutorialHandler>();
                tutorial.courseSelectScreen = picker;
                Frames.Step();
                Assert.Equal(typeof(SandboxCourse), tutorial.currentCourse);
                Assert.False(picker.activeSelf);
                Frames.Run(60);
                Assert.Contains(Lang.Get("tutorial_not_done_alert"), PlayerCamera.main.alerts);
                UnityEngine.Object.DestroyImmediate(tutorial.gameObject);
            });
        }

        [Fact]
        public void TheBlueHeartGathersTheWholeGroupAndEmbedsTheCargoInEveryone()
        {
            Body mine = Game.EnterWorld();
            var world = new GameObject("World").AddComponent<WorldGeneration>();
            var heart = new GameObject("BlueHeart").AddComponent<BlueHeart>();
            // Out of the heart's reach while the game is hosted from the menu (a frame of its own).
            mine.transform.position = heart.transform.position + new Vector3(40f, 0f, 0f);
            Hosted(() =>
            {
                NetBody me = Player("Alice", 0, true), friend = Player("Bob", 1, false);
                try
                {
                    mine.transform.position = heart.transform.position + new Vector3(4f, 0f, 0f);
                    friend.body.transform.position = heart.transform.position + new Vector3(40f, 0f, 0f);
                    Frames.Step();
                    Assert.True(mine.forceNoMovement);
                    // On a ring of 2.5 round the heart (which trembles by 0.1).
                    Assert.InRange(Vector2.Distance(friend.body.transform.position, heart.transform.position), 2.35f, 2.65f);

                    Frames.Run(300);
                    Assert.True(mine.hasCargo);
                    Assert.True(friend.body.hasCargo);
                    Assert.False(friend.body.forceNoMovement);
                    Assert.True(BlueHeartMp.CargoUnlocked);
                }
                finally { BlueHeartMp.CargoUnlocked = false; Forget(me, friend); }
            });
            if (heart) UnityEngine.Object.DestroyImmediate(heart.gameObject);
            UnityEngine.Object.DestroyImmediate(world.gameObject);
        }

        /// <summary>
        /// Two host/ processes, the host's run endless (its run settings' toggle): at the blue heart on the ascent layer neither side
        /// gets the cargo, and the host starts the world again at depth 0, which the client builds too (the first layer down is depth 1).
        /// </summary>
        [Fact]
        public void InAnEndlessRunTheBlueHeartEmbedsNoCargoAndTheWorldStartsAgain()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--frames", "900", "--players", "2", "--run-setting", "endless", "on", "--charselect", "60", "--report-layer", "280", "--blue-heart", "300");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--frames", "900", "--players", "2", "--charselect", "100", "--report-layer", "280", "--blue-heart", "300");
            Assert.True(host.WaitFor("layer: depth 1,", 70000), host.Output);
            Assert.True(client.WaitFor("layer: depth 1,", 30000), client.Output);
            Assert.True(client.WaitFor("heart: gone", 10000), client.Output);
            Assert.DoesNotContain("heart: cargo", host.Output + client.Output);
        }

        /// <summary>Two host/ processes: once the blue heart on the ascent layer is gone, a player who joins late and picks a species carries the cargo on both sides.</summary>
        [Fact]
        public void ALateJoinerOnTheAscentLayerCarriesTheCargo()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Ada", "--frames", "3000", "--charselect", "20", "--blue-heart", "100");
            Assert.True(host.WaitFor("heart: gone", 60000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Ben", "--frames", "1000", "--charselect", "100", "--blue-heart", "200");
            Assert.True(host.WaitFor("heart: cargo Ada Ben", 30000), host.Output);
            Assert.True(client.WaitFor("heart: cargo Ada Ben", 30000), client.Output);
        }

        [Fact]
        public void OnTheSurgeryLayerTheHostPullsTheUnchippedIntoSurgeryAndGrantsTheirEscape()
        {
            Body mine = Game.EnterWorld();
            var world = new GameObject("World").AddComponent<WorldGeneration>();
            world.biomeDepth = 11;
            Hosted(() =>
            {
                NetBody me = Player("Alice", 0, true), friend = Player("Bob", 1, false), chipped = Player("Cat", 2, false);
                ScavPlayer.LocalPlayer = me.plr;
                try
                {
                    ConcurrentEndings.ResetLayerLocalState();
                    me.SetUnchipped(true);
                    // The host's value goes to every client.
                    Assert.True(me.syncBody.Unchipped.Value);
                    friend.SetUnchipped(true);
                    ServerMain.ServerCustomCommandsDict["surgery_tp"](friend.plr, "surgery_tp", new[] { "surgery_tp" });
                    var room = new Vector2(287f, 243f);
                    Assert.Equal(room, (Vector2)mine.transform.position);
                    Assert.Equal(room, (Vector2)friend.body.transform.position);
                    Assert.NotEqual(room, (Vector2)chipped.body.transform.position);

                    // The host's own cargo comes out: its escape is granted and the pit starts the escape ending once.
                    mine.hasCargo = true;
                    mine.RemoveCargo();
                    MacroFleshRebuilderMp.NoteLocalCargoRemoved(mine);
                    mine.EmbedCargo();
                    Assert.False(mine.hasCargo);
                    Assert.True(MacroFleshRebuilderMp.EscapeGranted);
                    Assert.True(MacroFleshRebuilderMp.HasRemovedHeart(me.plr.playerId));
                    mine.transform.position = new Vector3(300f, 280f, 0f);
                    MacroFleshRebuilderMp.TryStartEscapeFromPit(mine);
                    Assert.True(MacroFleshRebuilderMp.EscapeStarted);
                    Assert.Equal("escape", world.lastEnding);
                }
                finally { ConcurrentEndings.ResetLayerLocalState(); ScavPlayer.LocalPlayer = null; Forget(me, friend, chipped); }
            });
            UnityEngine.Object.DestroyImmediate(world.gameObject);
        }

        [Fact]
        public void ARemotePlayersFallenBodyGetsUpOnItsOwnInWater()
        {
            Game.EnterWorld();
            Hosted(() =>
            {
                NetBody me = Player("Alice", 0, true), friend = Player("Bob", 1, false);
                try
                {
                    Body b = friend.body;
                    Solid(b);
                    b.Ragdoll();
                    b.grounded = false;
                    b.bodyAffect.wasWater = true;
                    Frames.Step();
                    Assert.True(b.standing);
                    Assert.Contains(TestGame.Log, l => l.Contains("[ragdoll] getup") && l.Contains("water=1"));
                }
                finally { Forget(me, friend); }
            });
        }

        /// <summary>
        /// Two host/ processes in one world: the host reaches the layer's exit first and its panel stays shut while Bob
        /// is on his way; when Bob is there too it opens, the host presses Continue and both build the next layer.
        /// </summary>
        [Fact]
        public void TheLayerFinishPanelWaitsForTheSecondPlayerThenBothMoveToTheNextLayer()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--world", "on", "--frames", "900", "--report-layer", "5", "--exit-layer", "350", "--layer-continue", "350");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "800", "--report-layer", "5", "--exit-layer", "350");
            Assert.True(host.WaitFor("layer: depth 0, panel hidden, at the exit: Alice", 30000), host.Output);
            Assert.True(client.WaitFor("alert: " + Lang.Get("layerfinish_wait_for_friends"), 30000), client.Output);
            Assert.True(host.WaitFor("layer: pressed Continue", 30000), host.Output);
            // The first time the panel opened, both were at the exit.
            string shown = host.Output.Split('\n').First(l => l.Contains("panel shown"));
            Assert.Equal("layer: depth 0, panel shown, at the exit: Alice Bob", shown);
            Assert.True(host.WaitFor("layer: depth 1", 10000), host.Output);
            Assert.True(client.WaitFor("layer: depth 1", 10000), client.Output);
        }

        /// <summary>
        /// Two host/ processes: the host's player kills the spider that leapt onto Bob, who gets its experience on both sides; then
        /// both go down a layer and Bob gets the layer's 80 on both sides. The host's own player gets neither.
        /// </summary>
        [Fact]
        public void TheClientGetsExperienceForAKilledSpiderAndForTheNextLayerOnBothSides()
        {
            string[] both = HostProcess.Every("--report-health", 300, 980, 10);
            (HostProcess host, HostProcess client) = Pair(new[] { "--frames", "1000", "--players", "2", "--spider", "100", "--kill-spider", "200",
                "--exit-layer", "400", "--layer-continue", "400" }.Concat(both).ToArray(), "1000", new[] { "--players", "2", "--exit-layer", "400" }.Concat(both).ToArray());
            using var h = host; using var c = client;
            Assert.True(host.WaitFor("spider: killed", 60000), host.Output);
            foreach (HostProcess side in new[] { host, client })
            {
                Assert.True(side.WaitFor("skills: Bob strength 0 resilience 2 intelligence 0", 20000), side.Output);
                Assert.True(side.WaitFor("skills: Bob strength 0 resilience 2 intelligence 80", 30000), side.Output);
            }
            Assert.All(host.Output.Split('\n').Where(l => l.StartsWith("skills: Alice")), l => Assert.Equal("skills: Alice strength 0 resilience 0 intelligence 0", l));
        }

        /// <summary>
        /// Two host/ processes in the end lab: the host's unchipped player shoots the scientist and at once each gets their own
        /// ending, the host the escape, the chipped client the chip's detonation and the biopod card; the host's escape is over
        /// long before Bob has read his note, yet it goes back to the menu only after Bob's card, and takes Bob with it.
        /// </summary>
        [Fact]
        public void WhenTheHostShootsTheScientistEachPlayerGetsTheirOwnEndingAndTheHostLeavesOnlyAfterTheClientsEnding()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--world", "on", "--players", "2", "--frames", "1500", "--end-lab", "1", "--ending", "100", "--escape", "110");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--players", "2", "--frames", "1500", "--end-lab", "1", "--close-note", "600");
            Assert.True(host.WaitFor("ending: scientist shot, escape", 30000), host.Output);
            Assert.True(client.WaitFor("ending: scientist shot, chip detonates", 10000), client.Output);
            Assert.True(host.WaitFor("ending: card 2", 10000), host.Output);
            Assert.True(host.WaitFor("ending: back to the menu", 40000), host.Output);
            // Bob's card shows a second before his ending is over; the host takes him back to the menu too.
            Assert.Contains("ending: card 1", client.Output);
            Assert.True(client.WaitFor("ending: back to the menu", 10000), client.Output);
        }

        /// <summary>Two host/ processes on the menu: the host presses Tutorial, then Start in the character select; the tutorial loads on both.</summary>
        [Fact]
        public void TheTutorialTheHostStartsLoadsOnTheClientToo()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--frames", "400", "--players", "2", "--tutorial", "60");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--frames", "400", "--tutorial", "30");
            Assert.True(host.WaitFor("tutorial: started", 30000), host.Output);
            Assert.True(client.WaitFor("tutorial: started", 30000), client.Output);
        }

        /// <summary>Two host/ processes in the end lab: the game takes the client's chip out and he shoots the scientist; the host learns it and lets the shot count.</summary>
        [Fact]
        public void AClientWhoseChipTheGameTookOutShootsTheScientistForBoth()
        {
            (HostProcess host, HostProcess client) = Pair(new[] { "--players", "2", "--end-lab", "1" }, "700", "--players", "2", "--end-lab", "1", "--ending", "100");
            using var h = host; using var c = client;
            Assert.True(client.WaitFor("ending: scientist shot, escape", 30000), client.Output);
            Assert.True(host.WaitFor("ending: scientist shot, chip detonates", 10000), host.Output);
        }

        /// <summary>
        /// Two host/ processes: Bob gets down to the exit, then Alice (the host) dies; Bob's panel opens, he presses
        /// Continue for the group and both build the next layer.
        /// </summary>
        [Fact]
        public void WithTheHostDeadTheClientAtTheExitContinuesForBoth()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--world", "on", "--players", "2", "--frames", "1500", "--report-layer", "5", "--die", "500");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--players", "2", "--frames", "1400", "--report-layer", "5", "--exit-layer", "60", "--layer-continue", "60");
            Assert.True(host.WaitFor("layer: died", 60000), host.Output);
            Assert.True(client.WaitFor("layer: pressed Continue", 30000), client.Output);
            Assert.True(host.WaitFor("layer: depth 1", 30000), host.Output);
            Assert.True(client.WaitFor("layer: depth 1", 30000), client.Output);
            // Building the next layer takes Bob away from the old exit.
            Assert.Matches("at the exit: \r?\n", client.Output.Substring(client.Output.IndexOf("layer: pressed Continue")));
        }
    }
}
