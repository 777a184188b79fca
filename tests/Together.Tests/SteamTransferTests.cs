// The host transfer over two host/ processes on one machine's Steam, and the automatic host it holds.
using System;
using System.IO;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace Together.Tests
{
    public partial class SteamTests
    {
        /// <summary>
        /// Alice's saved expedition (rules of an automatic host) with her own character in it, bigger than many chunks
        /// and not compressible; Alice is the first Steam user of the folder, so her id is the first one.
        /// </summary>
        static string AliceExpedition(int noiseBytes)
        {
            string data = Path.Combine(Path.GetTempPath(), "together-mp-" + Guid.NewGuid().ToString("N"));
            string saves = Path.Combine(data, "save", "multiplayer");
            Directory.CreateDirectory(Path.Combine(saves, "STEAM_76561197960265729"));
            var noise = new byte[noiseBytes];
            new System.Random(1).NextBytes(noise);
            File.WriteAllBytes(Path.Combine(saves, "save.sv"), SaveSystem.Zip("{\"biome\":4,\"runSettings\":[],\"noise\":\"" + Convert.ToBase64String(noise) + "\"}"));
            File.WriteAllBytes(Path.Combine(saves, "STEAM_76561197960265729", "save.sv"), SaveSystem.Zip("{\"biome\":4,\"held\":[]}"));
            File.WriteAllText(Path.Combine(saves, "mp_rules.json"), "{\"LEVEL\":true,\"RULES\":{\"PLAYER_COUNT_LIMIT\":6,\"AutoContinue\":true,\"AutoMinPlrsToStart\":2},\"MODIFIER\":-1,\"PLRPOS\":{}}");
            return data;
        }

        /// <summary>Alice hosts her saved expedition and hands it to Bobby, who accepts and then does what bobbyDoes says.</summary>
        static void HandOverTheSave(int noiseBytes, string[] bobbyDoes, Action<string, HostProcess, HostProcess> check)
        {
            string steam = SharedSteam(), aliceData = AliceExpedition(noiseBytes);
            try
            {
                using var alice = new HostProcess("--data", aliceData, "--steam", steam, "--steam-host", "AliceGame", "--name", "Alice", "--transfer-with-save", "Bobby", "--frames", "1500");
                Assert.True(alice.WaitFor("Hosting as Alice", 20000), alice.Output);
                using var bobby = new HostProcess(new[] { "--steam", steam, "--steam-join", "AliceGame", "--name", "Bobby", "--transfer-answer", "accept", "--frames", "1500" }.Concat(bobbyDoes).ToArray());
                check(steam, alice, bobby);
            }
            finally { try { Directory.Delete(aliceData, true); } catch (IOException) { } }
        }

        [Fact]
        public void HostHandsTheLobbyAndItsSavedExpeditionToAClientWhoAcceptsAndRunsItWithTheOldHostAsClient()
        {
            HandOverTheSave(60000, new[] { "--resume-on", "Select Resume Expedition" }, (steam, alice, bobby) =>
            {
                Assert.True(bobby.WaitFor("Checkpoint verified and staged", 30000), bobby.Output);
                Assert.True(bobby.WaitFor("Hosting as Bobby", 20000), bobby.Output);
                Assert.True(alice.WaitFor("Host transfer complete. Bobby is now hosting.", 20000), alice.Output);
                Assert.True(bobby.WaitFor("Host transfer complete. You are hosting the transferred expedition.", 10000), bobby.Output);
                Assert.Contains("Alice joined (player 1)", bobby.Output);
                // The run goes on from the checkpoint at Bobby's, Alice in it as a client with her saved character.
                Assert.True(bobby.WaitFor("Restored Alice (1) from the checkpoint", 20000), bobby.Output);
                Assert.True(alice.WaitFor("host: run started", 10000), alice.Output);
                // The expedition's rules start the lobby by themselves, but the transfer holds that until Bobby chooses.
                Assert.DoesNotContain("Continuing saved run", bobby.Output);
                Assert.True(bobby.Output.IndexOf("menu: resume expedition") < bobby.Output.IndexOf("host: run started"), bobby.Output);
            });
        }

        [Fact]
        public void AtTheLayerExitTheHostHandsTheRoleToTheClientWhoRunsTheNextLayerWithTheOldHostAsClient()
        {
            string steam = SharedSteam();
            string[] both = { "--steam", steam, "--world", "on", "--players", "2", "--report-layer", "5", "--exit-layer", "100", "--frames", "3000" };
            using var alice = new HostProcess(both.Concat(new[] { "--steam-host", "AliceGame", "--name", "Alice", "--transfer-to", "Bobby" }).ToArray());
            Assert.True(alice.WaitFor("Hosting as Alice", 20000), alice.Output);
            using var bobby = new HostProcess(both.Concat(new[] { "--steam-join", "AliceGame", "--name", "Bobby", "--transfer-answer", "accept" }).ToArray());
            // Both at the exit, Alice chooses Bobby on the layer's panel; he accepts and gets the next layer's checkpoint.
            Assert.True(alice.WaitFor("layer: depth 0, panel shown, at the exit: Alice Bobby", 40000), alice.Output);
            Assert.True(bobby.WaitFor("Checkpoint verified and staged", 30000), bobby.Output);
            Assert.True(bobby.WaitFor("Hosting as Bobby", 20000), bobby.Output);
            Assert.True(alice.WaitFor("Host transfer complete. Bobby is now hosting.", 20000), alice.Output);
            // The run goes on at Bobby's on the next layer, Alice in it as his client.
            Assert.True(bobby.WaitFor("host: run started", 20000), bobby.Output);
            Assert.True(System.Threading.SpinWait.SpinUntil(() =>
            {
                string o = bobby.Output;
                return o.IndexOf("layer: depth 1", o.IndexOf("host: run started")) > 0;
            }, 20000), bobby.Output);
            Assert.True(alice.WaitFor("host: run started", 20000), alice.Output);
            Assert.True(alice.WaitFor("layer: depth 1", 20000), alice.Output);
            Assert.Contains("Player joined: Bobby (id 0, host)", alice.Output);
            Assert.True(bobby.WaitFor("Restored Alice (1) from the checkpoint", 20000), bobby.Output);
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

        [Fact]
        public void AClientWhoQuitsWhileTheCheckpointIsSentLeavesTheOldHostInPlace()
        {
            HandOverTheSave(3000000, new[] { "--quit-on", "Transferring lobby hosting" }, (steam, alice, bobby) =>
            {
                Assert.True(bobby.WaitForExit(30000), bobby.Output);
                Assert.True(alice.WaitFor(" disconnected.", 10000), alice.Output);
                Assert.Matches(@"\[LobbyTransfer\] (Host or target disconnected|Transfer failed: Checkpoint recipient disconnected)", alice.Output);
                // Alice still hosts her lobby: another player joins her game there.
                using var carol = new HostProcess("--steam", steam, "--steam-join", "AliceGame", "--name", "Carol", "--frames", "100");
                Assert.True(alice.WaitFor("Carol joined", 20000), alice.Output + "\n---\n" + carol.Output);
                Assert.Contains("Entered the Steam lobby of Alice", carol.Output);
                Assert.DoesNotContain("Hosting as Bobby", bobby.Output);
            });
        }

        [Fact]
        public void AnAutomaticHostOpensTheLobbysRunOnceEnoughPlayersAreIn()
        {
            string steam = SharedSteam();
            using var alice = new HostProcess("--steam", steam, "--steam-host", "AliceGame", "--name", "Alice", "--menu", "on", "--rule", "AutoContinue", "--frames", "800");
            Assert.True(alice.WaitFor("open", 20000), alice.Output);
            using var bobby = new HostProcess("--steam", steam, "--steam-join", "AliceGame", "--name", "Bobby", "--menu", "on", "--frames", "300");
            Assert.True(alice.WaitFor("Ready up to start", 20000), alice.Output);
            Assert.True(alice.Output.IndexOf("Bobby joined") < alice.Output.IndexOf("Ready up to start"), alice.Output);
        }

        [Fact]
        public void AnAutomaticHostContinuesAtTheLayerExitButNotWhileChoosingTheNextHostThere()
        {
            TestGame.Boot();
            Assert.True(Game.Connect("Alice", "0.0.0.0:" + HostProcess.FreePort(), true));
            Body mine = Game.EnterWorld();
            WorldGeneration world = Game.GenerateWorld();
            world.savePanel = new GameObject("SavePanel");
            world.savePanel.SetActive(false);
            var rules = Multiplayer.rules;
            try
            {
                Frames.RunUntil(() => !world.generatingWorld && ScavPlayer.LocalPlayer?.body != null, 20);
                Multiplayer.rules.AutoContinue = true;
                // The host stands at the layer's exit: the panel opens.
                void AtExit()
                {
                    ScavPlayer.LocalPlayer.body.transform.position = new Vector3(0f, -world.halfHeight, 0f);
                    WorldGeneration_Update_DeadHostExitPanel.ApplyHostExitPanel(world);
                }
                HostTransferUI.Open(true);
                AtExit();
                Assert.True(world.savePanel.activeSelf);
                Assert.False(world.doingRegen);
                // The list closes (no Steam lobby here), and the run goes on by itself.
                Frames.Step();
                Assert.False(HostTransferUI.SelectingAtExit);
                AtExit();
                Assert.True(world.doingRegen);
            }
            finally
            {
                Multiplayer.rules = rules;
                Net.ShutdownReset();
                SharedMain.LocalWorldIsGenerated = false;
                UnityEngine.Object.DestroyImmediate(world.savePanel);
                UnityEngine.Object.DestroyImmediate(world.gameObject);
                // Alice's body keeps its entity id: left behind, a later game's body of that id would be found in its place.
                UnityEngine.Object.DestroyImmediate(mine.gameObject);
                Frames.Step();
            }
        }
    }
}
