using System;
using System.IO;
using DraraVan;
using Host;
using UnityEngine;
using Xunit;

namespace Together.Tests
{
    /// <summary>
    /// World and item sync (issue 4) through the hub: these need SyncInfo and the files that call it in the build, so
    /// the test project leaves this file out until they come in (see Together.Tests.csproj).
    /// </summary>
    public class WorldHubTests
    {
        public WorldHubTests() => TestGame.Boot();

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
