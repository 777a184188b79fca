/*
 * Builds a compressed fluid chunk message for the caller to send in place of the stock one. Fluid
 * bytes from WorldChunkSync.fluid at the chunk coordinate times 32 are packed through ChunkWire
 * and deflated. They are written after the two coordinate bytes under
 * CLIENT_WorldFluidTilemapChunk. Unlike the block path, nothing is sent or marked here: TryReplace
 * hands back the NetDataWriter, and false with a null writer means use stock.
 */
using System;
using LiteNetLib.Utils;
using Together;

namespace DraraVan
{
    // Fluid chunk: coords + deflated fluid bytes.
    internal static class FixChunkFluid
    {
        internal static long Hits;
        internal static string Evidence()
        {
            return "chunkFluid=" + Hits;
        }

        internal static bool TryReplace(Vector2UInt8 syncchunk_coordinate, out NetDataWriter writer)
        {
            writer = null;
            // CompressPooling off means stock; a null entry leaves the replacement on.
            if (OptimizerMain.CompressPooling != null && !OptimizerMain.CompressPooling.Value)
            {
                return false;
            }
            try
            {
                object raw;
                if (!Try(syncchunk_coordinate, out raw))
                {
                    return false;
                }
                // ChunkWire.Begin yields an object, and only a NetDataWriter can be handed out;
                // anything else falls back to stock.
                NetDataWriter direct = raw as NetDataWriter;
                if (direct == null)
                {
                    return false;
                }
                writer = direct;
                return true;
            }
            catch (Exception ex)
            {
                ChunkWire.Note(ex);
                return false;
            }
        }

        private static bool Try(Vector2UInt8 coord, out object writer)
        {
            writer = null;
            byte[,] src = WorldChunkSync.fluid;
            if (src == null || !ChunkWire.CanWrite())
            {
                return false;
            }
            ChunkWire.Pack(src, coord.x * 32, coord.y * 32);
            byte[] z;
            if (!FixUtilCompressDeflate.Try(ChunkWire.Raw, out z) || z == null)
            {
                return false;
            }
            writer = ChunkWire.Begin(NetmsgId.CLIENT_WorldFluidTilemapChunk);
            if (writer == null || !ChunkWire.PutByte(writer, coord.x) || !ChunkWire.PutByte(writer, coord.y) || !ChunkWire.PutBytes(writer, z))
            {
                // Cleared so that a partly written writer is never returned.
                writer = null;
                return false;
            }
            Hits++;
            return true;
        }
    }
}
