using System;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace Together.Tests
{
    /// <summary>Players together: health, interactions, layers and endings.</summary>
    public partial class PlayersTests
    {
        public PlayersTests() => TestGame.Boot();

        /// <summary>Hosts a game in this process for the duration of the action (the local player is the host).</summary>
        static void Hosted(Action action)
        {
            Assert.True(Game.Connect("Alice", "0.0.0.0:" + HostProcess.FreePort(), true));
            try { action(); }
            finally { Game.Leave(); }
        }

        /// <summary>A player of the session with a body of its own.</summary>
        static NetBody Player(string name, ushort id, bool local)
        {
            var plr = new GameObject("Player " + name).AddComponent<ScavPlayer>();
            plr.playerId = id;
            plr.IsLocal = local;
            plr.IsHost = local;
            Body body = local && PlayerCamera.main != null ? PlayerCamera.main.body : new GameObject("Body " + name).AddComponent<Body>();
            NetBody nb = body.GetComponent<NetBody>() ?? body.gameObject.AddComponent<NetBody>();
            nb.plr = plr;
            plr.body = body;
            plr.ApplyNameAndColor(name, new Color24(255, 255, 255));
            return nb;
        }

        static void Forget(params NetBody[] bodies)
        {
            foreach (NetBody nb in bodies) { UnityEngine.Object.DestroyImmediate(nb.plr.gameObject); if (!nb.IsBodyLocal()) UnityEngine.Object.DestroyImmediate(nb.body.gameObject); }
        }

        [Fact]
        public void ASleeperWhoseGroupIsAwakeSleepsFasterThanWhenAllSleep()
        {
            Game.EnterWorld();
            Hosted(() =>
            {
                NetBody me = Player("Alice", 0, true), friend = Player("Bob", 1, false);
                try
                {
                    Body b = me.body;

                    b.sleeping = true; b.conscious = false; b.energy = friend.body.energy = 50f;
                    // The bonus grows over ten seconds of sleeping while others are awake.
                    b.HandleBody();
                    System.Threading.Thread.Sleep(1000);
                    b.sleepCycle = 0f; b.HandleBody();
                    float alone = b.sleepCycle;
                    foreach (ScavPlayer p in ScavPlayer.AllLivingPlayers) p.body.sleeping = true;
                    b.sleepCycle = 0f; b.HandleBody();
                    float together = b.sleepCycle;

                    Assert.True(together > 0f);
                    Assert.InRange(alone / together, 1.15f, 1.5f);
                    Assert.Equal(1f, b.sleepCycleSpeed);
                }
                finally { Forget(me, friend); }
            });
        }

        [Fact]
        public void ASwingHitsABuildingOnceButAnotherPlayersSwingStillHitsIt()
        {
            Body mine = Game.EnterWorld();
            var wall = new GameObject("wall").AddComponent<BuildingEntity>();
            Hosted(() =>
            {
                Body other = new GameObject("other").AddComponent<Body>();
                mine.Attack();
                float afterMine = wall.health;
                mine.Attack();
                Assert.Equal(afterMine, wall.health);
                other.Attack();
                Assert.True(wall.health < afterMine);
                UnityEngine.Object.DestroyImmediate(other.gameObject);
            });
            UnityEngine.Object.DestroyImmediate(wall.gameObject);
        }

        [Fact]
        public void ADeadFaceKeepsTheEyesItDiedWith()
        {
            Body body = Game.EnterWorld();
            FacialExpression face = body.GetFace();
            Frames.Step();
            body.alive = false;
            Frames.Step();
            Assert.True(face.eyeList.Count > 1);
            Assert.All(face.eyeList, e => Assert.Equal(face.eyeList[0].front, e.front));
            body.alive = true;
            Frames.Step();
            Assert.NotEqual(face.eyeList[0].front, face.eyeList[1].front);
        }
    
        static Collider2D Solid(Body body)
        {
            if (body.rb == null) body.rb = body.gameObject.AddComponent<Rigidbody2D>();
            return body.gameObject.AddComponent<BoxCollider2D>();
        }
    
        [Fact]
        public void ADefibOnARemotePatientDrawsThatPatientsOwnHeart()
        {
            Game.EnterWorld();
            var panel = new GameObject("Minigames").AddComponent<MinigameBase>();
            Hosted(() =>
            {
                NetBody me = Player("Alice", 0, true), patient = Player("Bob", 1, false);
                try
                {
                    var defib = new GameObject("defib").AddComponent<ManualDefibMinigame>();
                    defib.onTorso = true;
                    defib.limb = patient.body.limbs[1];
                    defib.ecg.timeToUpdate = 0.278f;
                    Frames.Step();
                    Assert.False(defib.ecg.followBody);
                    Assert.Equal(patient.body.GetECGHeight(0.25f), defib.ecg.writeHeight, 4);
                    UnityEngine.Object.DestroyImmediate(defib.gameObject);
                }
                finally { Forget(me, patient); }
            });
            UnityEngine.Object.DestroyImmediate(panel.gameObject);
        }
    
        /// <summary>Cargo the surgery took out of the local body is not put back by a health packet that still carries it.</summary>
        [Fact]
        public void AHealthPacketDoesNotPutBackCargoTheSurgeryTookOut()
        {
            Game.EnterWorld();
            Hosted(() =>
            {
                NetBody me = Player("Alice", 0, true), bob = Player("Bob", 1, false);
                try
                {
                    me.body.EmbedCargo();
                    me.body.RemoveCargo();
                    bob.body.EmbedCargo();
                    var hidden = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
                    var w = (LiteNetLib.Utils.NetDataWriter)typeof(MedicalSync).GetMethod("Write", hidden).Invoke(null, new object[] { bob });
                    var r = new LiteNetLib.Utils.NetDataReader(w.Data, 0, w.Length);
                    r.GetByte(); r.GetString(); r.GetUShort();
                    typeof(MedicalSync).GetMethod("Read", hidden).Invoke(null, new object[] { r, me.body });
                    Assert.False(me.body.hasCargo);
                }
                finally { MacroFleshRebuilderMp.ResetLayer(); Forget(me, bob); }
            });
        }

        [Fact]
        public void ASkillGainFromTheOtherSideAlertsTheLocalPlayerButTheFirstSyncDoesNot()
        {
            Body mine = Game.EnterWorld();
            var source = new Body { skills = new Skills { STR = 12 } };
            PlayerCamera.main.alerts.Clear();
            new CharacterSkillsStateSyncPacket(source).Apply(mine);
            Assert.Equal(12, mine.skills.STR);
            Assert.Empty(PlayerCamera.main.alerts);

            source.skills.STR = 13;
            new CharacterSkillsStateSyncPacket(source).Apply(mine);
            Assert.Single(PlayerCamera.main.alerts);
            Assert.Contains("music/levelup", Sound.played);
        }

        [Fact]
        public void AnAlertWithAKeyIsShownTranslatedHereAndWhenTheHostSendsIt()
        {
            Game.EnterWorld();
            var alerts = PlayerCamera.main.alerts;
            NetObjectRegistry.AlertObjectNotRegistered(true);
            Assert.Equal(Lang.Get("object_not_registered"), alerts[^1]);

            var w = new LiteNetLib.Utils.NetDataWriter();
            w.Put("<key:pat_far>");
            w.Put(true);
            w.Put(true);
            typeof(ClientMain).GetMethod("Client_AnnounceAlert", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .Invoke(null, new object[] { default(knetid), new LiteNetLib.Utils.NetDataReader(w.CopyData()) });
            Assert.Equal(Lang.Get("pat_far"), alerts[^1]);
        }
    
        [Fact]
        public void TheStartShuttlesDoorsGoOnceTheLocalPlayerHasBeenFarForFiveSeconds()
        {
            Body mine = Game.EnterWorld();
            var world = new GameObject("World").AddComponent<WorldGeneration>();
            var door = new GameObject("Door");
            var shuttle = new GameObject("Shuttle").AddComponent<ShuttleStartOpen>();
            shuttle.doors = new[] { door };
            mine.transform.position = new Vector3(5f, 0f, 0f);
            Frames.Run(300);
            Assert.True(shuttle);

            mine.transform.position = new Vector3(50f, 0f, 0f);
            Frames.Run(200);
            Assert.True(shuttle);
            Frames.Run(80);
            Assert.False(shuttle);
            Assert.False(door);
            UnityEngine.Object.DestroyImmediate(world.gameObject);
        }
    
        [Fact]
        public void TheUnchippedModifierGivesEachPlayerBackTheirOwnChipStateWhenItEnds()
        {
            Game.EnterWorld();
            Hosted(() =>
            {
                NetBody me = Player("Alice", 0, true), friend = Player("Bob", 1, false);
                try
                {
                    friend.SetUnchipped(true);
                    var modifier = new UnchippedModifier();
                    modifier.Initialize();
                    me.SetUnchipped(true);
                    friend.SetUnchipped(false);
                    modifier.Disable();
                    Assert.False(me.unchipped);
                    Assert.True(friend.unchipped);
                }
                finally { Forget(me, friend); }
            });
        }
    
        /// <summary>Two host/ processes: each player's fall and the client's training show on the other side.</summary>
        [Fact]
        public void AFallAndATrainingOfOnePlayerShowOnTheOtherSide()
        {
            (HostProcess host, HostProcess client) = Pair(new[] { "--hurt", "100", "--report-health", "600" }, "700", "--hurt", "50", "--train", "60", "--report-health", "450");
            using var h = host; using var c = client;
            Assert.True(client.WaitFor("health: Alice blood 100 bleed 2.0 pain 40 broken 1 off 0 sleep 0 STR 10", 30000), client.Output);
            Assert.True(host.WaitFor("health: Bob blood 100 bleed 2.0 pain 40 broken 1 off 0 sleep 0 STR 11", 30000), host.Output);
        }

        /// <summary>Two host/ processes: the client rubs the host's player's head for three seconds; on the host her mood lifts and her trauma
        /// eases, and the client's teammate list shows her mood.</summary>
        [Fact]
        public void AHeadPatTheClientRubsLiftsTheHostsPlayersMoodOnBothSides()
        {
            (HostProcess host, HostProcess client) = Pair(new[] { "--players", "2", "--trauma", "0", "--report-mood", "600" }, "500", "--players", "2", "--head-pat", "50", "--screen", "450");
            using var h = host; using var c = client;
            Assert.True(client.WaitFor("pat: done after", 30000), client.Output);
            Assert.True(host.WaitFor("mood: Alice happiness 10.0 trauma 7.5", 30000), host.Output);
            Assert.True(client.WaitFor("Mood: 10%", 30000), client.Output);
        }

        /// <summary>Two host/ processes: the host slides the run's minigame hand shake to 10 and its ambient light to 2 before it starts
        /// the run; the client gets both with the run: its world is lit as the host's (0.4, not the default 0.12), and, badly hurt, its
        /// shaking hand slips off the host's player's head: the pat takes longer than a steady hand's three seconds (about 150 frames).</summary>
        [Fact]
        public void TheHostsRunSettingsShakeAHurtClientsHeadPatAndLightHisWorld()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--frames", "900", "--players", "2", "--run-setting", "minigamehandshake", "10", "--run-setting", "ambientlight", "2", "--charselect", "60");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            string[] hurts = Enumerable.Range(300, 8).SelectMany(f => new[] { "--hurt", f.ToString() }).ToArray();
            using var client = new HostProcess(new[] { "--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--frames", "800", "--players", "2", "--charselect", "100", "--head-pat", "350", "--report-light", "10" }.Concat(hurts).ToArray());
            Assert.True(client.WaitFor("pat: done after", 40000), client.Output);
            Assert.True(int.Parse(Line(client.Output, "pat: done after")[3]) > 170, client.Output);
            Assert.Contains("light: ambient 0.4", client.Output);
        }

        /// <summary>
        /// Two host/ processes, the host with the songs "alpha" and "tune", the client with "tune" alone: the client's menu lists the
        /// host's songs, the client chooses "tune" on the host's MP3 player, the host plays it from that item and streams all of it
        /// (a second of stereo) to the client.
        /// </summary>
        [Fact]
        public void ASongTheClientChoosesOnAnMp3PlayerPlaysThroughTheHost()
        {
            (HostProcess host, HostProcess client) = Pair(new[] { "--players", "2", "--rule", "EnableMP3Sync", "--song", "alpha", "--song", "tune", "--drop-mp3", "10" }, "400", "--players", "2", "--song", "tune", "--play-song", "150");
            using var h = host; using var c = client;
            Assert.True(client.WaitFor("mp3: chose tune", 30000), client.Output);
            Assert.True(host.WaitFor("MP3: playing tune on SyncInfo(item", 30000), host.Output);
            Assert.True(client.WaitFor("mp3: heard ", 30000), client.Output);
            Assert.Matches(@"mp3: heard (88[2-9]\d\d|89\d{3}|9\d{4}) samples", client.Output);
        }

        /// <summary>Two host/ processes whose microphones hear half a second of voice: each holds the push-to-talk key, and each hears all of the other's.</summary>
        [Fact]
        public void WhatAPlayerSaysWhileHoldingTheKeyIsHeardByTheOther()
        {
            string mic = Voice();
            (HostProcess host, HostProcess client) = Pair(new[] { "--players", "2", "--mic", mic, "--talk", "100" }, "400", "--players", "2", "--mic", mic, "--talk", "100");
            using var h = host; using var c = client;
            Assert.True(client.WaitFor("voice: Alice ", 30000), client.Output);
            Assert.True(host.WaitFor("voice: Bob ", 30000), host.Output);
            Assert.Matches(@"voice: Alice 2[4-9]\d{3} samples", client.Output);
            Assert.Matches(@"voice: Bob 2[4-9]\d{3} samples", host.Output);
        }

        /// <summary>With the rule DeadVoicechat off (as it starts), the host does not pass on the voice of a dead player, but does a living one's.</summary>
        [Fact]
        public void TheHostKeepsADeadPlayersVoiceFromTheOthers()
        {
            string mic = Voice();
            (HostProcess host, HostProcess client) = Pair(new[] { "--players", "2", "--mic", mic, "--die", "50", "--talk", "100" }, "400", "--players", "2", "--mic", mic, "--talk", "100");
            using var h = host; using var c = client;
            Assert.True(host.WaitFor("voice: Bob ", 30000), host.Output);
            Assert.True(client.WaitFor("host: ran", 30000), client.Output);
            Assert.DoesNotContain("voice: Alice", client.Output);
        }

        /// <summary>
        /// host/ on the main menu: the player presses Test microphone in the mod's settings tab; their own voice plays back and the
        /// visualizer draws it, higher than a silent microphone's.
        /// </summary>
        [Fact]
        public void TheMicrophoneTestPlaysThePlayersOwnVoiceBackAndDrawsIt()
        {
            HostProcess MicTest(string wav) => new HostProcess("--menu", "on", "--mic", wav, "--settings-tab", "Multiplayer", "--settings-toggle", "Test microphone", "--frames", "100");
            using var voice = MicTest(Voice());
            using var silence = MicTest(Voice(0));
            Assert.True(voice.WaitForExit(30000), voice.Output);
            Assert.True(silence.WaitForExit(30000), silence.Output);
            Assert.Contains("settings: Test microphone pressed: Testing... (click to stop)", voice.Output);
            Assert.Matches(@"mic test: heard 2[4-9]\d{3} samples, trace [1-9]", voice.Output);
            Assert.Matches(@"mic test: heard 2[4-9]\d{3} samples, trace 0", silence.Output);
        }

        /// <summary>A WAV file of half a second of a tone (silence at amplitude 0) at 48 kHz, 16-bit mono.</summary>
        static string Voice(int amplitude = 8000)
        {
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "together-voice-" + amplitude + ".wav");
            using var w = new System.IO.BinaryWriter(System.IO.File.Create(path));
            w.Write("RIFF"u8); w.Write(36 + 48000); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
            w.Write(48000); w.Write(96000); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(48000);
            for (int i = 0; i < 24000; i++) w.Write((short)(amplitude * Math.Sin(i / 20.0)));
            return path;
        }

        /// <summary>Two host/ processes: the client holds an AED to the chest of the host's player, who has lost blood; the host pushes her blood up and both sides see it.</summary>
        [Fact]
        public void AnAedTheClientHoldsToTheHostsPlayerPushesHerBloodOnTheHost()
        {
            (HostProcess host, HostProcess client) = Pair(new[] { "--players", "2", "--blood-loss", "0", "--report-health", "500" }, "500", "--players", "2", "--aed", "100", "--report-health", "400");
            using var h = host; using var c = client;
            Assert.True(client.WaitFor("health: AED on Alice", 30000), client.Output);
            Assert.True(host.WaitFor("health: Alice blood 30 ", 30000), host.Output);
            Assert.True(client.WaitFor("health: Alice blood 30 ", 30000), client.Output);
        }

        /// <summary>Two host/ processes: the host holds an AED to the chest of the client's player, who has lost blood; his blood rises and stays up on both sides.</summary>
        [Fact]
        public void AnAedTheHostHoldsToAClientsPlayerRaisesHisBloodOnBothSides()
        {
            (HostProcess host, HostProcess client) = Pair(new[] { "--players", "2", "--aed", "200", "--report-health", "400" }, "600", "--players", "2", "--blood-loss", "0", "--report-health", "500");
            using var h = host; using var c = client;
            Assert.True(host.WaitFor("health: AED on Bob", 30000), host.Output);
            Assert.True(client.WaitFor("health: Bob blood", 30000), client.Output);
            Assert.True(host.WaitFor("health: Bob blood", 30000), host.Output);
            Assert.Matches(@"health: Bob blood (2[1-9]|[3-9]\d) ", client.Output);
            Assert.Matches(@"health: Bob blood (2[1-9]|[3-9]\d) ", host.Output);
        }

        /// <summary>Two host/ processes: the client's player holds the carry key and the host's falls onto him; he is caught and knocked down on both sides.</summary>
        [Fact]
        public void AFallOntoABracedTeammateKnocksHimDownOnBothSides()
        {
            (HostProcess host, HostProcess client) = Pair(new[] { "--players", "2", "--fall", "200", "--report-health", "300" }, "600", "--players", "2", "--brace", "50", "--report-health", "500");
            using var h = host; using var c = client;
            Assert.True(host.WaitFor("fall: landed", 30000), host.Output);
            Assert.True(host.WaitFor("health: Bob blood 100 bleed 0.0 pain 0 broken 0 off 0 sleep 0 STR 10 ragdoll", 30000), host.Output);
            Assert.True(client.WaitFor("health: Bob blood 100 bleed 0.0 pain 0 broken 0 off 0 sleep 0 STR 10 ragdoll", 30000), client.Output);
        }

        /// <summary>Two host/ processes: the host's player rides the client's on his back; the client sees her ride along as he walks.</summary>
        [Fact]
        public void APlayerOnATeammatesBackGoesWhereHeWalksOnBothSides()
        {
            (HostProcess host, HostProcess client) = Pair(new[] { "--piggyback", "250" }, "600", "--walk", "300", "--report-health", "450", "--report-players", "450");
            using var h = host; using var c = client;
            Assert.True(host.WaitFor("health: rides Bob", 30000), host.Output);
            Assert.True(client.WaitFor("players: Bob", 30000), client.Output);
            Assert.Contains("health: Alice blood 100 bleed 0.0 pain 0 broken 0 off 0 sleep 0 STR 10 rides Bob", client.Output);
            string[] alice = Line(client.Output, "players: Alice "), bob = Line(client.Output, "players: Bob ");
            Assert.True(float.Parse(bob[2], System.Globalization.CultureInfo.InvariantCulture) > 1f, client.Output);
            Assert.Equal(bob[2], alice[2]);
            Assert.Equal("1.0", alice[3]);
        }

        /// <summary>Two host/ processes: the client opens the interaction menu on the host's player and presses Piggyback; the host checks it and he rides her on both sides.</summary>
        [Fact]
        public void APiggybackTheClientAsksForInTheMenuStartsOnBothSides()
        {
            (HostProcess host, HostProcess client) = Pair(new[] { "--players", "2", "--report-health", "300" }, "500", "--players", "2", "--piggyback", "100", "--report-health", "300");
            using var h = host; using var c = client;
            Assert.True(client.WaitFor("health: rides Alice", 30000), client.Output);
            Assert.True(host.WaitFor("health: Bob blood 100 bleed 0.0 pain 0 broken 0 off 0 sleep 0 STR 10 rides Alice", 30000), host.Output);
            Assert.True(client.WaitFor("health: Bob blood 100 bleed 0.0 pain 0 broken 0 off 0 sleep 0 STR 10 rides Alice", 30000), client.Output);
        }

        /// <summary>
        /// Two host/ processes: the client saws off the host's player's arm; the host cuts it off her body, and both sides keep it off.
        /// A second saw at the stump and a repair without a kit or a prosthesis do nothing.
        /// </summary>
        [Fact]
        public void AnArmTheClientSawsOffTheHostsPlayerIsOffOnBothSides()
        {
            (HostProcess host, HostProcess client) = Pair(new[] { "--rule", "AmputateHealthyPlayers", "--report-health", "600" }, "700", "--amputate", "200", "--amputate", "300", "--repair-prosthesis", "350", "--report-health", "450");
            using var h = host; using var c = client;
            Assert.True(client.WaitFor("health: amputated Alice", 30000), client.Output);
            Assert.True(host.WaitFor("health: Alice blood 100 bleed 0.0 pain 0 broken 0 off 1 ", 30000), host.Output);
            Assert.True(client.WaitFor("health: Alice blood 100 bleed 0.0 pain 0 broken 0 off 1 ", 30000), client.Output);
            Assert.True(client.WaitForExit(30000), client.Output);
            Assert.Equal(2, client.Output.Split("health: amputated").Length);
            Assert.DoesNotContain("prosthesis: patched", client.Output);
        }

        /// <summary>
        /// Two host/ processes: the host's player patches her torn peg arm once and drops the kit; the client picks it up and patches
        /// another hole; the host checks the request and mends her arm, and both sides see it (each arm 100, hers 60).
        /// </summary>
        [Fact]
        public void APatchTheClientPutsIntoTheHostsPlayersProsthesisMendsItOnBothSides()
        {
            (HostProcess host, HostProcess client) = Pair(new[] { "--players", "2", "--peg-arm", "10", "--report-muscle", "450" }, "600", "--players", "2", "--repair-prosthesis", "150", "--report-muscle", "400");
            using var h = host; using var c = client;
            Assert.True(client.WaitFor("prosthesis: patched Alice", 30000), client.Output);
            Assert.True(host.WaitFor("muscle: Alice 1460", 30000), host.Output);
            Assert.True(client.WaitFor("muscle: Alice 1460", 30000), client.Output);
        }

        /// <summary>Two host/ processes, each player with a peg arm patched once: the host's player patches the client's arm too, and it stays mended on both sides.</summary>
        [Fact]
        public void APatchTheHostPutsIntoAClientsProsthesisMendsItOnBothSides()
        {
            (HostProcess host, HostProcess client) = Pair(new[] { "--players", "2", "--peg-arm", "10", "--repair-prosthesis", "150", "--report-muscle", "450" }, "600", "--players", "2", "--peg-arm", "10", "--report-muscle", "500");
            using var h = host; using var c = client;
            Assert.True(host.WaitFor("prosthesis: patched Bob", 30000), host.Output);
            Assert.True(client.WaitFor("muscle: Bob 1460", 30000), client.Output);
            Assert.True(host.WaitFor("muscle: Bob 1460", 30000), host.Output);
        }

        /// <summary>The host drops a client's patch of its player's prosthesis made with a kit it never saw in a repair, and applies it once it has.</summary>
        [Fact]
        public void TheHostAppliesAClientsPatchOnlyWithAKitItRemembersFromARepair()
        {
            Body me = Game.EnterWorld();
            Hosted(() =>
            {
                NetBody alice = Player("Alice", 0, true), bob = Player("Bob", 1, false);
                Item kit = Utils.Create("repairkit", me.transform.position, 0f).GetComponent<Item>();
                Limb arm = me.LimbByName("DownArm");
                // A body an earlier in-process game left behind may carry Alice's entity id.
                foreach (NetBody n in NetBody.all_instances.ToArray()) if (n != null && n != alice && n.netId.id == alice.netId.id) UnityEngine.Object.DestroyImmediate(n.gameObject);
                try
                {
                    arm.AttachProsthetic(Item.PegLimbInfo(), true);
                    arm.muscleHealth = 40f;
                    bob.body.PickUpItem(kit, 0);
                    string[] patch = { "prosthesis_patch", NetObjectRegistry.NewGO(kit.gameObject).syncId.id.ToString(), alice.netId.id.ToString(), CasualtiesTogetherUtils.Util.GetLimbIndex(arm).ToString(), "1" };
                    ServerMain.ServerCustomCommandsDict["prosthesis_patch"](bob.plr, patch[0], patch);
                    Assert.Equal(40f, arm.muscleHealth);
                    Item.TryProsthesisRepair(arm, kit, 4);
                    ServerMain.ServerCustomCommandsDict["prosthesis_patch"](bob.plr, patch[0], patch);
                    Assert.Equal(50f, arm.muscleHealth);
                }
                finally
                {
                    if (MinigameBase.main != null) MinigameBase.main.EndMinigame();
                    arm.prostheticInfo = default;
                    arm.muscleHealth = 100f;
                    UnityEngine.Object.DestroyImmediate(kit.gameObject);
                    Forget(alice, bob);
                }
            });
        }

        /// <summary>Starts host/ as Alice's host (700 frames) and, once it hosts, as Bob's client for that many frames, each with a world and its actions.</summary>
        static (HostProcess, HostProcess) Pair(string[] hostActions, string clientFrames, params string[] clientActions)
        {
            int port = HostProcess.FreePort();
            var host = new HostProcess(new[] { "--host", port.ToString(), "--name", "Alice", "--world", "on", "--frames", "700" }.Concat(hostActions).ToArray());
            if (!host.WaitFor("Hosting as Alice", 20000)) { host.Dispose(); Assert.Fail(host.Output); }
            return (host, new HostProcess(new[] { "--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", clientFrames }.Concat(clientActions).ToArray()));
        }

        static string[] Line(string output, string start) => output.Split('\n').First(l => l.StartsWith(start)).Split(' ');

        [Fact]
        public void ARiderSleepsWellOnTheCarriersBackUntilSheJumpsOffOrTheHostTakesHisHeart()
        {
            Game.EnterWorld();
            Hosted(() =>
            {
                NetBody me = Player("Alice", 0, true), bob = Player("Bob", 1, false), cat = Player("Cat", 2, false);
                try
                {
                    MacroFleshRebuilderMp.ResetLayer();
                    bob.body.transform.position = new Vector3(3f, 0f, 0f);
                    me.StartPiggyback(bob);
                    Frames.Step();
                    Assert.Equal(Body.SleepQuality.High, me.body.curSleep);
                    Assert.Equal(new Vector3(3f, NetBody.PiggybackHeight, 0f), me.body.transform.position);

                    me.body.Jump();
                    Assert.False(me.IsPiggybacking());
                    Assert.Null(bob.carrying_person);
                    Frames.Step();
                    Assert.Equal(Body.SleepQuality.Medium, me.body.curSleep);

                    // Once the host has taken Bob's heart out he drops his rider and may carry no one.
                    cat.StartPiggyback(bob);
                    MacroFleshRebuilderMp.HostAcceptHeartRemoved(bob.plr);
                    Assert.False(cat.IsPiggybacking());
                    Assert.True(EndingCarry.Blocked(cat, bob));
                    Assert.False(EndingCarry.Blocked(cat, me));
                    Multiplayer.rules.AlwaysAllowCarry = true;
                    Assert.False(EndingCarry.Blocked(cat, bob));
                }
                finally { Multiplayer.rules.AlwaysAllowCarry = false; MacroFleshRebuilderMp.ResetLayer(); Forget(me, bob, cat); }
            });
        }

        [Fact]
        public void TheHostStartsARideOnlyWhileTheStackStaysWithinTheRule()
        {
            Game.EnterWorld();
            Hosted(() =>
            {
                NetBody me = Player("Alice", 0, true), bob = Player("Bob", 1, false), cat = Player("Cat", 2, false);
                try
                {
                    cat.StartPiggyback(bob);
                    Multiplayer.rules.PiggybackMaxStack = 1;
                    NetBody.RequestPiggyback(me, cat);
                    Assert.Null(me.piggybacking_on);
                    Multiplayer.rules.PiggybackMaxStack = 2;
                    NetBody.RequestPiggyback(me, cat);
                    Assert.Same(cat, me.piggybacking_on);
                }
                finally { me.StopPiggyback(); cat.StopPiggyback(); Forget(me, bob, cat); }
            });
        }
    }
}
