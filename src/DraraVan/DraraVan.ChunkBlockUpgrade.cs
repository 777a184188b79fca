/*
 * Replaces the stock terrain chunk send with a compressed one, and AllowStock decides which runs.
 * Try packs the blocks from WorldChunkSync.worldBlocks at the chunk coordinate times 32 through
 * ChunkWire and deflates them. It writes the two coordinate bytes and the deflated bytes under
 * CLIENT_WorldTilemapChunk, sends the message to one player and marks the chunk known. Any failed
 * step or exception falls back to the stock path.
 */
using System;
using Together;

namespace DraraVan
{
    // Terrain wire body is chunk coords + deflated blocks.
    internal static class FixChunkBlock
    {
        /// <summary>
        /// Running total of successful replacement sends. It is never reset and shows in the
        /// periodic summary.
        /// </summary>
        internal static long Hits;
        internal static string Evidence()
        {
            return "chunkBlock=" + Hits;
        }

        // True means run stock. False means the replacement was sent.
        internal static bool AllowStock(Vector2UInt8 syncchunk_coordinate, ScavPlayer plr, bool reliable)
        {
            // Off pins stock blocks + fluid send too, never just blocks.
            if (OptimizerMain.CompressPooling != null && !OptimizerMain.CompressPooling.Value)
            {
                // When the CompressPooling entry is null this check is skipped, so the replacement
                // path stays on.
                return true;
            }
            try
            {
                return !Try(syncchunk_coordinate, plr, reliable);
            }
            catch (Exception ex)
            {
                ChunkWire.Note(ex);
                return true;
            }
        }

        private static bool Try(Vector2UInt8 coord, ScavPlayer plr, bool reliable)
        {
            if (plr == null || plr.ServerPlayerState == null || plr.ServerPlayerState.known_chunks == null)
            {
                return false;
            }
            if (!ChunkWire.CanSend(plr.playerId))
            {
                return false;
            }
            ushort[,] src = WorldChunkSync.worldBlocks;
            if (src == null)
            {
                return false;
            }
            // The block origin is the chunk coordinate scaled by 32; for example, chunk (2,3)
            // packs from block (64,96).
            ChunkWire.Pack(src, coord.x * 32, coord.y * 32);
            byte[] z;
            if (!FixUtilCompressDeflate.Try(ChunkWire.Raw, out z) || z == null)
            {
                return false;
            }
            object writer = ChunkWire.Begin(NetmsgId.CLIENT_WorldTilemapChunk);
            if (writer == null || !ChunkWire.PutByte(writer, coord.x) || !ChunkWire.PutByte(writer, coord.y) || !ChunkWire.PutBytes(writer, z))
            {
                return false;
            }
            if (!ChunkWire.Send(writer, reliable, plr.playerId))
            {
                return false;
            }
            // The chunk is marked only after a successful send, so a failed attempt returns false
            // and leaves the stock path to send it.
            plr.ServerPlayerState.known_chunks[coord.x, coord.y] = true;
            Hits++;
            return true;
        }
    }
}
