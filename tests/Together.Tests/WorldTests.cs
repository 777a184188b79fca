using System;
using System.IO;
using DraraVan;
using Host;
using UnityEngine;
using Xunit;

namespace Together.Tests
{
    /// <summary>World and item sync: objects, inventories, crafting, blocks, checkpoints.</summary>
    public class WorldTests
    {
        public WorldTests() => TestGame.Boot();

        static void Hosted(Action action)
        {
            Assert.True(Game.Connect("Alice", "0.0.0.0:" + HostProcess.FreePort(), true));
            try { action(); }
            finally { Game.Leave(); }
        }

        static Item MakeItem(string id)
        {
            if (Resources.Load<GameObject>(id) == null)
            {
                var prefab = new GameObject(id);
                prefab.SetActive(false);
                prefab.AddComponent<Item>().id = id;
                Resources.Register(id, prefab);
            }
            return Utils.Create(id, Vector2.zero, 0f).GetComponent<Item>();
        }

        [Fact]
        public void OnlineTheRunIsSavedInTheMultiplayerFolderAndOfflineInTheGamesOwn()
        {
            Game.EnterWorld();
            Hosted(() =>
            {
                SaveSystem.SaveGame();
                Assert.True(File.Exists(Path.Combine(SavesystemPatch.mpsavefolder, "save.sv")));
            });
            Assert.Equal(Path.Combine(Application.persistentDataPath, "save.sv"), SaveSystem.GetSavePath());
        }

        [Fact]
        public void AChunkIsSentDeflatedOnlyWhenThatShrinksItAndItsBlocksComeBackTheSame()
        {
            var blocks = new ushort[64, 64];
            for (int x = 0; x < 64; x++)
                for (int y = 0; y < 20; y++) blocks[x, y] = (ushort)(y == 19 ? 3 : 1);
            ChunkWire.Pack(blocks, 32, 0);
            byte[] raw = (byte[])ChunkWire.Raw.Clone();
            Assert.Equal(32 * 32 * 2, raw.Length);
            Assert.Equal(3, raw[19 * 64] | raw[19 * 64 + 1] << 8);

            Assert.True(FixUtilCompressDeflate.Try(raw, out byte[] z));
            Assert.True(z.Length < raw.Length);
            Assert.Equal(raw, FixUtilCompressDeflate.Inflate(z, raw.Length));

            // Noise does not shrink: the stock chunk goes instead.
            var noise = new byte[raw.Length];
            new System.Random(4).NextBytes(noise);
            Assert.False(FixUtilCompressDeflate.Try(noise, out _));
        }

        /// <summary>Two host/ processes: the host breaks a block of the world both generated and places one; the client's world changes too.</summary>
        [Fact]
        public void ABlockTheHostBreaksOrPlacesIsChangedAtTheClient()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--world", "on", "--frames", "600", "--break-block", "350", "--place-block", "350", "--report-world", "370");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "500", "--report-world", "10", "--report-world", "480");
            Assert.True(client.WaitFor("world: 1280 solid, block (10, 5) is 1, block (12, 25) is 0", 20000), client.Output);
            Assert.True(host.WaitFor("world: 1280 solid, block (10, 5) is 0, block (12, 25) is 1", 30000), host.Output);
            Assert.True(client.WaitFor("world: 1280 solid, block (10, 5) is 0, block (12, 25) is 1", 30000), client.Output);
        }

        /// <summary>Two host/ processes: the client swings at a block until it breaks; the host deals the swings and its block breaks too.</summary>
        [Fact]
        public void ABlockTheClientSwingsAtIsBrokenByTheHost()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--world", "on", "--frames", "600", "--players", "2", "--report-world", "250");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "400", "--swing", "150");
            Assert.True(client.WaitFor("world: swung until block (10, 5) broke", 30000), client.Output);
            Assert.True(host.WaitFor("world: 1279 solid, block (10, 5) is 0", 30000), host.Output);
        }

        /// <summary>Two host/ processes: the host changes its world before anyone joins; the joiner's world is the host's (its chunks, deflated), and each side's chunks are drawn (the client's once its generation is done).</summary>
        [Fact]
        public void AClientThatJoinsLaterGetsTheHostsWorld()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--world", "on", "--frames", "400", "--break-block", "5", "--place-block", "5", "--report-world", "10");
            Assert.True(host.WaitFor("world: 1280 solid, block (10, 5) is 0, block (12, 25) is 1", 20000), host.Output);
            Assert.True(host.WaitFor("world: drawn 4 of 4 chunks", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "200", "--report-world", "150");
            Assert.True(client.WaitFor("world: 1280 solid, block (10, 5) is 0, block (12, 25) is 1", 30000), client.Output);
            Assert.True(client.WaitFor("world: drawn 4 of 4 chunks", 30000), client.Output);
        }
    
        /// <summary>
        /// Two host/ processes: the ingredients lie by the client, which crafts; the host checks and commits it and the
        /// knife is in the client's hand on both. The client's next craft is refused: nothing is left to make it of.
        /// </summary>
        [Fact]
        public void ACraftTheClientAsksForIsMadeByTheHostAndOneWithoutIngredientsIsRefusedWithItsReason()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--world", "on", "--frames", "500", "--loot", "20", "--report-items", "380");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "400",
                "--craft", "150", "--report-items", "250", "--craft", "300");
            Assert.True(client.WaitFor(": scrapknife held by Bob", 30000), client.Output);
            Assert.DoesNotContain("[alert]", client.Output);
            Assert.DoesNotContain(": stick ", client.Output);
            Assert.True(client.WaitFor("[alert] Some ingredients are missing.", 30000), client.Output);
            Assert.True(host.WaitFor(": scrapknife held by Bob", 30000), host.Output);
            Assert.DoesNotContain(": stick ", host.Output);
        }

        /// <summary>
        /// Two host/ processes craft from one set at about the same time: one knife is made and the player left without it
        /// is told why, the client also when the host refuses it (its receipt is not taken for one of the host's own).
        /// </summary>
        [Fact]
        public void WhenHostAndClientCraftFromOneSetThePlayerWithoutTheKnifeIsToldWhy()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--world", "on", "--frames", "400", "--players", "2", "--loot", "5", "--craft", "150", "--report-items", "300");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "400", "--players", "2", "--craft", "145", "--report-items", "300");
            Assert.True(client.WaitFor(": scrapknife held by", 30000), client.Output);
            Assert.True(host.WaitFor(": scrapknife held by", 30000), host.Output);
            Assert.Contains("[alert]", client.Output.Contains("scrapknife held by Bob") ? host.Output : client.Output);
        }

        /// <summary>
        /// The host's own crafts go through the same check and commit: unsynced ingredients, an unconscious crafter and a
        /// result that cannot be made are each refused with their reason and spend nothing; then the knife is made.
        /// </summary>
        [Fact]
        public void ACraftIsRefusedForItsReasonWithNothingSpentOrElseMadeIntoTheCraftersHand()
        {
            Body body = Game.EnterWorld();
            WorldGeneration world = Game.GenerateWorld();
            Recipe recipe = Recipes.recipes[0];
            Hosted(() =>
            {
                Frames.Step();
                var alerts = PlayerCamera.main.alerts;
                Game.Loot();
                Game.Craft();
                Assert.Equal("Still syncing, try again in a moment.", alerts[^1]);
                body.PickUpItem(Item.allItems.Find(i => i.id == "stick"), 1);
                int refreshes = PlayerCamera.main.recipeListRefreshes;
                Frames.Step();
                Assert.True(PlayerCamera.main.recipeListRefreshes > refreshes, "the open recipe list is refreshed once the carried stick is synced");
                body.conscious = false;
                Game.Craft();
                Assert.Equal("You can't craft while unconscious.", alerts[^1]);
                body.conscious = true;
                recipe.result = "nothing";
                Game.Craft();
                Assert.Equal("The crafted item could not be made.", alerts[^1]);
                Assert.Equal(2, Item.allItems.FindAll(i => i.id == "scrapmetal" || i.id == "stick").Count);
                recipe.result = "scrapknife";
                int said = alerts.Count;
                Game.Craft();
                Frames.Step();
                Assert.Equal(said, alerts.Count);
                Assert.Equal("scrapknife", body.GetItem(0)?.id);
                Assert.Empty(Item.allItems.FindAll(i => i.id == "scrapmetal" || i.id == "stick"));
                Assert.True(recipe.hasMadeBefore);
            });
            recipe.result = "scrapknife";
            SharedMain.LocalWorldIsGenerated = false;
            UnityEngine.Object.DestroyImmediate(world.gameObject);
        }

        /// <summary>
        /// The host's check of an attempt as its receiver hands it over: too few ingredients, one out of reach and ones
        /// gone are each refused for their reason; a resent attempt gets its first answer and nothing is made twice.
        /// </summary>
        [Fact]
        public void TheHostRefusesAnAttemptForItsReasonAndAnswersAResentOneOnce()
        {
            Body body = Game.EnterWorld();
            WorldGeneration world = Game.GenerateWorld();
            Hosted(() =>
            {
                Frames.Step();
                Game.Loot();
                Frames.Step();
                Item metal = Item.allItems.FindLast(i => i.id == "scrapmetal"), stick = Item.allItems.FindLast(i => i.id == "stick");
                ushort m = (ushort)NetObjectRegistry.SyncRegistry[metal.gameObject].syncId, s = (ushort)NetObjectRegistry.SyncRegistry[stick.gameObject].syncId;
                knetid me = ScavPlayer.LocalPlayer.playerId;
                int from = TestGame.Log.Count;
                log.verbose = true;
                try
                {
                    CraftCommit.HandleServer(me, 77, 1, 0, new[] { s });
                    metal.transform.position = new Vector3(30f, 0f, 0f);
                    CraftCommit.HandleServer(me, 77, 2, 0, new[] { m, s });
                    metal.transform.position = body.transform.position;
                    CraftCommit.HandleServer(me, 77, 3, 0, new[] { m, s });
                    CraftCommit.HandleServer(me, 77, 3, 0, new[] { m, s });
                    Frames.Step();
                    CraftCommit.HandleServer(me, 77, 4, 0, new[] { m, s });
                }
                finally { log.verbose = false; }
                string[] outcomes = TestGame.Log.GetRange(from, TestGame.Log.Count - from).FindAll(l => l.Contains("[craft]")).ConvertAll(l => l.Substring(l.IndexOf("recipe 0 ", StringComparison.Ordinal) + 9)).ToArray();
                Assert.Equal(new[] { "refused Missing", "refused Unreachable", "ok Ok", "refused Taken" }, outcomes);
                Assert.Equal("scrapknife", body.GetItem(0)?.id);
                Assert.Single(body.GetAllItemsThorough());
            });
            SharedMain.LocalWorldIsGenerated = false;
            UnityEngine.Object.DestroyImmediate(world.gameObject);
        }

        [Fact]
        public void TheHostWritesAPlayersCheckpointAndLoadsItIntoTheBodyTheyComeBackWith()
        {
            Game.EnterWorld();
            Hosted(() =>
            {
                var plr = new GameObject("Player Carol").AddComponent<ScavPlayer>();
                plr.playerId = 2;
                Body body = new GameObject("Body Carol").AddComponent<Body>();
                body.PickUpItem(MakeItem("flarecan"), 1);
                plr.body = body;
                plr.ApplyNameAndColor("Carol", new Color24(255, 255, 255));
                try
                {
                    PlayerCheckpoint.WriteOne(plr, false);
                    // Carol joins again with a new body: the host gives her gear back once only.
                    plr.body = new GameObject("Body Carol again").AddComponent<Body>();
                    Assert.True(PlayerCheckpoint.TryLoadBodyOnly(plr));
                    Assert.False(PlayerCheckpoint.TryLoadBodyOnly(plr));
                }
                finally { UnityEngine.Object.DestroyImmediate(plr.gameObject); }
            });
        }

        /// <summary>
        /// This process hosts and host/ joins as Bob, who holds a knife; the host writes his checkpoint in its turn. Bob
        /// leaves and joins again with a new process: the host gives his new body the knife back, and he sees it.
        /// </summary>
        [Fact]
        public void APlayerWhoLeavesAndJoinsAgainGetsTheirBodyBackFromTheirCheckpoint()
        {
            int port = HostProcess.FreePort();
            string folder = Path.Combine(SavesystemPatch.mpsavefolder, "name_Bob");
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Game.EnterWorld();
            WorldGeneration world = Game.GenerateWorld();
            Assert.True(Game.Connect("Alice", "0.0.0.0:" + port, true));
            ScavPlayer Bob() => ScavPlayer.AllPlayers.Find(p => p.playerName == "Bob" && p.body != null);
            try
            {
                using (var first = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "5000"))
                {
                    Assert.True(RunRealTime(() => Bob() != null, 20), first.Output);
                    Bob().body.PickUpItem(Utils.Create("scrapknife", Vector2.zero, 0f).GetComponent<Item>(), 0);
                    // One player's checkpoint each 30 s of play, in turn.
                    Assert.True(Frames.RunUntil(() => PlayerCheckpoint.HasPlayerFile(Bob()), 6000));
                }
                // Bob's game is closed: the host drops him once his connection times out.
                Assert.True(RunRealTime(() => Bob() == null, 30));
                using var again = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "300", "--report-items", "150");
                Assert.True(RunRealTime(() => again.Output.Contains(": scrapknife held by Bob"), 30), again.Output);
                Assert.Equal("scrapknife", Bob().body.GetItem(0)?.id);
            }
            finally
            {
                Game.Leave();
                SharedMain.LocalWorldIsGenerated = false;
                UnityEngine.Object.DestroyImmediate(world.gameObject);
            }
        }

        /// <summary>Two host/ processes: Bob picks up the host's rock and leaves before his checkpoint's turn; he joins again holding it.</summary>
        [Fact]
        public void APlayerWhoLeavesKeepsWhatTheyCarryInTheCheckpointWrittenAsTheyLeave()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--world", "on", "--frames", "1000", "--drop-item", "20");
            Assert.True(host.WaitFor("items: dropped rock", 20000), host.Output);
            using (var first = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "250", "--pick-up", "120", "--report-items", "150"))
            {
                Assert.True(first.WaitFor(": rock held by Bob", 30000), first.Output);
                Assert.True(first.WaitForExit(30000), first.Output);
            }
            using var again = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "300", "--report-items", "150");
            Assert.True(again.WaitFor(": rock held by Bob", 30000), again.Output);
        }

        /// <summary>Runs frames in real time until the condition holds (false after that many seconds).</summary>
        static bool RunRealTime(Func<bool> condition, int seconds)
        {
            for (int i = 0; i < seconds * 50 && !condition(); i++) Game.RunRealTime(1);
            return condition();
        }

        [Fact]
        public void AJoinerIsSentEveryChunkOfTheWorldDeflatedWhenCompressPoolingIsOn()
        {
            Game.EnterWorld();
            WorldGeneration world = Game.GenerateWorld();
            Hosted(() =>
            {
                var plr = new GameObject("Player Dan").AddComponent<ScavPlayer>();
                plr.playerId = 3;
                plr.ApplyNameAndColor("Dan", new Color24(255, 255, 255));
                long before = FixChunkBlock.Hits;
                try
                {
                    Frames.RunUntil(() => plr.ServerPlayerState.known_chunks != null && AllKnown(plr.ServerPlayerState.known_chunks), 20);
                    Assert.True(AllKnown(plr.ServerPlayerState.known_chunks));
                    Assert.Equal(4, plr.ServerPlayerState.known_chunks.Length);
                    Assert.Equal(4, FixChunkBlock.Hits - before);

                    // Off, the stock chunks go: the new world is sent again, none of it deflated.
                    OptimizerMain.CompressPooling.Value = false;
                    plr.ServerPlayerState.known_chunks = null;
                    before = FixChunkBlock.Hits;
                    Frames.RunUntil(() => plr.ServerPlayerState.known_chunks != null && AllKnown(plr.ServerPlayerState.known_chunks), 20);
                    Assert.True(AllKnown(plr.ServerPlayerState.known_chunks));
                    Assert.Equal(before, FixChunkBlock.Hits);
                }
                finally
                {
                    OptimizerMain.CompressPooling.Value = true;
                    SharedMain.LocalWorldIsGenerated = false;
                    UnityEngine.Object.DestroyImmediate(plr.gameObject);
                    UnityEngine.Object.DestroyImmediate(world.gameObject);
                }
            });
        }

        /// <summary>
        /// A client whose world is still loading when the host's rock reaches it: its loading screen makes the rock before
        /// its world counts as generated.
        /// </summary>
        [Fact]
        public void AClientsWorldIsDoneOnlyOnceTheHostsObjectsThatCameWhileItLoadedAreMade()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--world", "on", "--frames", "800", "--drop-item", "10");
            Assert.True(host.WaitFor("items: dropped rock", 20000), host.Output);
            Game.EnterWorld();
            Assert.True(Game.Connect("Bob", "127.0.0.1:" + port, false));
            SyncInfo Rock() => System.Linq.Enumerable.FirstOrDefault(NetObjectRegistry.NetIdToSyncInfoDict.Values, si => si.resourceId.Value == "rock");
            bool madeWhenDone = false;
            void Done() => madeWhenDone = Rock()?.go != null;
            WorldMP.OnWorldgenFinish += Done;
            try
            {
                Assert.True(RunRealTime(() => Rock() != null, 20), host.Output);
                Assert.Null(Rock().go);
                WorldGeneration world = Game.GenerateWorld();
                Assert.True(RunRealTime(() => SharedMain.LocalWorldIsGenerated, 20));
                Assert.True(madeWhenDone, "the rock is made before the world is done");
                UnityEngine.Object.DestroyImmediate(world.gameObject);
            }
            finally
            {
                WorldMP.OnWorldgenFinish -= Done;
                Game.Leave();
                SharedMain.LocalWorldIsGenerated = false;
            }
        }

        static bool AllKnown(bool[,] known)
        {
            foreach (bool k in known) if (!k) return false;
            return true;
        }
    }
}
