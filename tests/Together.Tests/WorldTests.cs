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
    }
}
