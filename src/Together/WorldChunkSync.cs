/*
 * On the host, Update runs every frame: for each remote player it sends up to four of the chunks
 * that player does not yet know, nearest first, and every ten seconds it resends the fluids of all
 * the chunks the player knows. Each player's known_chunks, kept in ServerPlayerState, is the only
 * record of what has been sent; setting it to null makes the next Update treat the whole world as
 * unknown. Clients write incoming blocks through SetBlock and fluids straight into the fluid
 * array. If block chunks arrive before the client has a world, the client asks for everything
 * again once world generation finishes.
 */
using System;
using DraraVan;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together
{
    /// <summary>
    /// The world's blocks and fluids for clients: the host sends each player every chunk it does not know yet
    /// (a joiner gets the whole world this way, nearest chunks first), resends the fluids now and then, and
    /// applies the block changes SetBlock sends. A chunk is its coordinates and 32x32 values, row by row; the
    /// optimiser's replacement sends the same values deflated (told apart by their length).
    /// </summary>
    public class WorldChunkSync : CasualtiesTogetherSingleton
    {
        /// <summary>
        /// The live instance, or null before Awake and after it is destroyed.
        /// </summary>
        public static WorldChunkSync singleton;
        /// <summary>Off: no block changes or chunks are sent.</summary>
        public static bool _TILE_SYNC_ENABLED = true;
        /// <summary>Chunks sent to each player per frame.</summary>
        public const int ChunksPerFrame = 4;
        /// <summary>Seconds between fluid resends.</summary>
        public const float FluidSyncInterval = 10f;

        /// <summary>
        /// Chunk side in blocks: a block chunk is 32*32 two-byte values (2048 bytes raw), and a
        /// fluid chunk is 32*32 single bytes (1024).
        /// </summary>
        const int Size = 32;

        /// <summary>
        /// Null while no world exists, so callers check it before indexing.
        /// </summary>
        public static ushort[,] worldBlocks => WorldGeneration.world != null ? WorldGeneration.world.worldBlocks : null;
        public static byte[,] fluid => FluidManager.main != null ? FluidManager.main.fluid : null;

        /// <summary>Counts up to the next fluid resend; raising it brings the resend forward.</summary>
        public float timer_TilemapFluidSync;

        void Awake() => singleton = this;
        /// <summary>
        /// The field is cleared only if it still points here, so destroying an older instance
        /// cannot clear a newer one.
        /// </summary>
        void OnDestroy() { if (singleton == this) singleton = null; }

        void Update()
        {
            // Only the host sends, and only once its own world has been generated.
            if (!Net.IsServer || !_TILE_SYNC_ENABLED || !SharedMain.LocalWorldIsGenerated || worldBlocks == null) return;
            // Unscaled time keeps fluid resends going even when the game's time scale is slowed or
            // paused.
            timer_TilemapFluidSync += Time.unscaledDeltaTime;
            bool resendFluid = timer_TilemapFluidSync >= FluidSyncInterval;
            // The timer resets to zero instead of subtracting the interval, so any overshoot is
            // dropped.
            if (resendFluid) timer_TilemapFluidSync = 0f;
            using var charged = FindTheBugInator.Time(FindTheBugInator.Chunks);
            foreach (ScavPlayer plr in ScavPlayer.AllPlayers)
            {
                // The host's own player and any player with id 0 are skipped.
                if (plr == null || plr.IsLocal || plr.playerId.id == 0) continue;
                SendUnknownChunks(plr);
                if (resendFluid) SendKnownFluids(plr);
            }
        }

        /// <summary>
        /// Ceiling division: a world 1000 blocks wide gives (1000+31)/32 = 32 chunks, and the last
        /// chunk runs past the edge, which the receivers skip.
        /// </summary>
        static int ChunksWide => (worldBlocks.GetLength(0) + Size - 1) / Size;
        static int ChunksHigh => (worldBlocks.GetLength(1) + Size - 1) / Size;

        /// <summary>Sends the player the nearest chunks it does not know, a few per frame.</summary>
        static void SendUnknownChunks(ScavPlayer plr)
        {
            var state = plr.ServerPlayerState;
            if (state == null) return;
            int w = ChunksWide, h = ChunksHigh;
            // A new array marks every chunk unknown, which sends the whole world again; this
            // happens when the world's size changes or after chunks_again clears the array.
            if (state.known_chunks == null || state.known_chunks.GetLength(0) != w || state.known_chunks.GetLength(1) != h)
                state.known_chunks = new bool[w, h];
            // With no body, the distances are measured from the middle of the world.
            Vector2Int near = new Vector2Int(w / 2, h / 2);
            if (plr.body != null && WorldGeneration.world != null)
                near = WorldGeneration.world.BlockToChunkPos(WorldGeneration.world.WorldToBlockPos(plr.body.transform.position));
            for (int sent = 0; sent < ChunksPerFrame; sent++)
            {
                // Each pass picks the unknown chunk with the smallest squared distance, and a tie
                // keeps the lowest x, then the lowest y. For example, with near at (5,5), (4,5) at
                // d=1 is chosen before (7,7) at d=8.
                int bx = -1, by = -1, best = int.MaxValue;
                for (int x = 0; x < w; x++)
                    for (int y = 0; y < h; y++)
                    {
                        if (state.known_chunks[x, y]) continue;
                        int d = (x - near.x) * (x - near.x) + (y - near.y) * (y - near.y);
                        if (d < best) { best = d; bx = x; by = y; }
                    }
                // Once every chunk is known, nothing more is sent this frame.
                if (bx < 0) return;
                SendChunk(plr, new Vector2UInt8((byte)bx, (byte)by), true);
            }
        }

        /// <summary>One chunk's blocks and fluids; the player knows it afterwards.</summary>
        public static void SendChunk(ScavPlayer plr, Vector2UInt8 coord, bool reliable)
        {
            // If AllowStock returns false, this method neither sends the blocks nor marks the
            // chunk known, but the fluid is still sent.
            if (FixChunkBlock.AllowStock(coord, plr, reliable))
            {
                NetDataWriter w = Net.CreateWriter(NetmsgId.CLIENT_WorldTilemapChunk);
                w.Put(coord.x);
                w.Put(coord.y);
                // The chunk starts at coord times 32, so chunk (2,1) starts at block (64,32).
                ChunkWire.Pack(worldBlocks, coord.x * Size, coord.y * Size);
                w.Put(ChunkWire.Raw);
                Net.Server_SendTo(reliable ? DeliveryMethod.ReliableOrdered : DeliveryMethod.Unreliable, w, plr.playerId);
                // A chunk marked here is picked again only after known_chunks is rebuilt.
                plr.ServerPlayerState.known_chunks[coord.x, coord.y] = true;
            }
            SendFluid(plr, coord);
        }

        /// <summary>
        /// Resends the fluid of every known chunk in one frame, each as a reliable message.
        /// </summary>
        static void SendKnownFluids(ScavPlayer plr)
        {
            bool[,] known = plr.ServerPlayerState?.known_chunks;
            if (known == null) return;
            for (int x = 0; x < known.GetLength(0); x++)
                for (int y = 0; y < known.GetLength(1); y++)
                    if (known[x, y]) SendFluid(plr, new Vector2UInt8((byte)x, (byte)y));
        }

        static void SendFluid(ScavPlayer plr, Vector2UInt8 coord)
        {
            if (fluid == null) return;
            // TryReplace can supply a writer that is already filled; otherwise the raw fluid bytes
            // are written.
            if (!FixChunkFluid.TryReplace(coord, out NetDataWriter w))
            {
                w = Net.CreateWriter(NetmsgId.CLIENT_WorldFluidTilemapChunk);
                w.Put(coord.x);
                w.Put(coord.y);
                ChunkWire.Pack(fluid, coord.x * Size, coord.y * Size);
                w.Put(ChunkWire.Raw);
            }
            Net.Server_SendTo(DeliveryMethod.ReliableOrdered, w, plr.playerId);
        }

        // ---- client ----

        static byte[] ReadChunkBytes(NetDataReader reader, int rawSize)
        {
            byte[] data = reader.GetRemainingBytes();
            // Raw and deflated data are told apart only by length: exactly rawSize bytes are used
            // as they are, and any other length is inflated to rawSize.
            return data.Length == rawSize ? data : FixUtilCompressDeflate.Inflate(data, rawSize);
        }

        [ClientReceiver(NetmsgId.CLIENT_WorldTilemapChunk, needsToBeRegistered: false)]
        static void Client_WorldTilemapChunk(knetid _, NetDataReader reader)
        {
            byte cx = reader.GetByte(), cy = reader.GetByte();
            byte[] raw = ReadChunkBytes(reader, Size * Size * 2);
            WorldGeneration world = WorldGeneration.world;
            // The chunk is dropped, and the flag makes this client ask for all chunks once its
            // world is generated.
            if (world == null || world.worldBlocks == null) { missedChunks = true; return; }
            int i = 0;
            for (int y = cy * Size; y < cy * Size + Size; y++)
                for (int x = cx * Size; x < cx * Size + Size; x++, i += 2)
                {
                    // Each value is two bytes, low byte first: 0x34 followed by 0x12 gives 0x1234.
                    ushort v = (ushort)(raw[i] | (raw[i + 1] << 8));
                    // Only values that differ go through SetBlock, and positions past the world's
                    // edge in a partial last chunk are skipped.
                    if (x < world.worldBlocks.GetLength(0) && y < world.worldBlocks.GetLength(1) && world.worldBlocks[x, y] != v)
                        world.SetBlock(new Vector2Int(x, y), v);
                }
        }

        [ClientReceiver(NetmsgId.CLIENT_WorldFluidTilemapChunk, needsToBeRegistered: false)]
        static void Client_WorldFluidTilemapChunk(knetid _, NetDataReader reader)
        {
            byte cx = reader.GetByte(), cy = reader.GetByte();
            byte[] raw = ReadChunkBytes(reader, Size * Size);
            FluidManager fm = FluidManager.main;
            // Unlike a block chunk, a fluid chunk that arrives before there is a fluid array does
            // not set missedChunks, so it is simply dropped.
            if (fm == null || fm.fluid == null) return;
            int i = 0;
            for (int y = cy * Size; y < cy * Size + Size; y++)
                for (int x = cx * Size; x < cx * Size + Size; x++, i++)
                    if (x < fm.fluid.GetLength(0) && y < fm.fluid.GetLength(1)) fm.fluid[x, y] = raw[i];
        }

        /// <summary>The host's block changes: each a position and the new block.</summary>
        [ClientReceiver(NetmsgId.SetBlock, needsToBeRegistered: false)]
        static void Client_SetBlock(knetid _, NetDataReader reader)
        {
            WorldGeneration world = WorldGeneration.world;
            if (world == null) return;
            // One message can carry several changes, and they are read until none are left.
            while (reader.AvailableBytes > 0)
            {
                reader.Get(out WorldGeneration_SetBlock_MultiplayerPatch.ChangedBlockInfo change);
                world.SetBlock(new Vector2Int(change.pos.x, change.pos.y), change.block);
            }
        }

        /// <summary>The host's damage to a block (not yet broken), shown on the client.</summary>
        [ClientReceiver(NetmsgId.PlayerDamageBlockRelay, needsToBeRegistered: false)]
        static void Client_PlayerDamageBlockRelay(knetid _, NetDataReader reader)
        {
            // The leading ushort is read only to reach the position behind it.
            reader.GetUShort();
            reader.Get(out Vector2 pos);
            float damage = reader.GetFloat();
            WorldGeneration world = WorldGeneration.world;
            if (world == null) return;
            // The position is rounded to the nearest block.
            world.GetBlockDamage(Vector2Int.RoundToInt(pos)).damage = damage;
        }

        /// <summary>Set when chunks came before this client had a world: once it is generated the host sends them again.</summary>
        static bool missedChunks;

        [CTPostInit]
        static void HookWorldgen()
        {
            // On the host, this clears the sender's known_chunks, so SendUnknownChunks sends it
            // the whole world again, nearest chunks first.
            ServerMain.ServerCustomCommandsDict["chunks_again"] = (plr, cmd, args) => { if (plr.ServerPlayerState != null) plr.ServerPlayerState.known_chunks = null; };
            WorldMP.OnWorldgenFinish += () =>
            {
                // Only a client that missed chunks asks, and the flag is cleared so it asks once
                // for each miss.
                if (!missedChunks || !Net.IsRunning || Net.IsServer) return;
                missedChunks = false;
                NetDataWriter w = Multiplayer.CreateNamedWriter(Multiplayer.CustomCommand);
                w.Put("chunks_again");
                Net.Client_Send(DeliveryMethod.ReliableOrdered, w);
            };
        }
    }
}
