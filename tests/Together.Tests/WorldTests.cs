using System;
using System.IO;
using DraraVan;
using Host;
using UnityEngine;
using Xunit;

namespace Together.Tests
{
    /// <summary>World and item sync (issue 4): objects, inventories, crafting, blocks, checkpoints.</summary>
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
        public void OnlineTheRunIsSavedInTheMultiplayerFolderAndAPlayersCheckpointFolderHoldsThatPlayersBody()
        {
            Body host = Game.EnterWorld();
            Body bob = new GameObject("Body Bob").AddComponent<Body>();
            bob.PickUpItem(MakeItem("scrapknife"), 0);
            string bobFolder = Path.Combine(SavesystemPatch.mpsavefolder, "name_Bob");
            Hosted(() =>
            {
                SaveSystem.SaveGame();
                Assert.True(File.Exists(Path.Combine(SavesystemPatch.mpsavefolder, "save.sv")));

                SavesystemPatch.savedatapathreplacement = bobFolder;
                try
                {
                    SaveSystem_SaveGame_MultiplayerPatch.WriteForced(bob);
                    Assert.Same(host, PlayerCamera.main.body);

                    // Bob comes back with a new, empty body: the host loads his checkpoint into it.
                    Body again = new GameObject("Body Bob again").AddComponent<Body>();
                    PlayerCamera.main.body = again;
                    SaveSystem_LoadGame_MultiplayerPatch.ForceLoad();
                    Assert.Equal("scrapknife", again.GetItem(0)?.id);
                }
                finally
                {
                    SavesystemPatch.savedatapathreplacement = null;
                    PlayerCamera.main.body = host;
                }
            });
            Assert.True(File.Exists(Path.Combine(bobFolder, "save.sv")));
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

        /// <summary>Two host/ processes: the host breaks a block of the world both generated; the client's world loses it too.</summary>
        [Fact]
        public void ABlockTheHostBreaksIsGoneAtTheClient()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess("--host", port.ToString(), "--name", "Alice", "--world", "on", "--frames", "600", "--break-block", "350", "--report-world", "370");
            Assert.True(host.WaitFor("Hosting as Alice", 20000), host.Output);
            using var client = new HostProcess("--join", port.ToString(), "--address", "127.0.0.1", "--name", "Bob", "--world", "on", "--frames", "500", "--report-world", "10", "--report-world", "480");
            Assert.True(client.WaitFor("world: 1280 solid, block (10, 5) is 1", 20000), client.Output);
            Assert.True(host.WaitFor("world: 1279 solid, block (10, 5) is 0", 30000), host.Output);
            Assert.True(client.WaitFor("world: 1279 solid, block (10, 5) is 0", 30000), client.Output);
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
            Assert.True(client.WaitFor("items: scrapknife held by Bob", 30000), client.Output);
            Assert.DoesNotContain("[alert]", client.Output);
            Assert.DoesNotContain("items: stick", client.Output);
            Assert.True(client.WaitFor("[alert] Some ingredients are missing.", 30000), client.Output);
            Assert.True(host.WaitFor("items: scrapknife held by Bob", 30000), host.Output);
            Assert.DoesNotContain("items: stick", host.Output);
        }

        [Fact]
        public void TheHostWritesAPlayersCheckpointAndLoadsItIntoTheBodyTheyComeBackWith()
        {
            Body host = Game.EnterWorld();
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
                    Assert.True(PlayerCheckpoint.HasPlayerFile(plr));
                    Assert.True(File.Exists(Path.Combine(SavesystemPatch.mpsavefolder, "name_Carol", "save.sv")));

                    // Carol joins again: a new body, empty-handed; the host gives her gear back once.
                    Body again = new GameObject("Body Carol again").AddComponent<Body>();
                    plr.body = again;
                    Assert.True(PlayerCheckpoint.TryLoadBodyOnly(plr));
                    Assert.Equal("flarecan", again.GetItem(1)?.id);
                    Assert.Same(host, PlayerCamera.main.body);
                    Assert.False(PlayerCheckpoint.TryLoadBodyOnly(plr));
                }
                finally { UnityEngine.Object.DestroyImmediate(plr.gameObject); }
            });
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

        static bool AllKnown(bool[,] known)
        {
            foreach (bool k in known) if (!k) return false;
            return true;
        }
    }
}
