using System;
using LiteNetLib;
using LiteNetLib.Utils;
using Together;

namespace DraraVan
{
    // The chunk replacement's wire: one chunk (32x32) packed into Raw, little-endian, row by row; a message is
    // the chunk coordinates and the packed (deflated) bytes, to one player.
    internal static class ChunkWire
    {
        internal static byte[] Raw = Array.Empty<byte>();
        static bool noted;

        internal static bool CanSend(knetid playerId) => Net.IsServer && ScavPlayer.TryGetPlayerFromClientId(playerId, out _);

        internal static bool CanWrite() => Net.IsServer;

        internal static void Pack(ushort[,] src, int x0, int y0)
        {
            if (Raw.Length != 32 * 32 * 2) Raw = new byte[32 * 32 * 2];
            int w = src.GetLength(0), h = src.GetLength(1), i = 0;
            for (int y = y0; y < y0 + 32; y++)
                for (int x = x0; x < x0 + 32; x++, i += 2)
                {
                    ushort v = x < w && y < h ? src[x, y] : (ushort)0;
                    Raw[i] = (byte)v;
                    Raw[i + 1] = (byte)(v >> 8);
                }
        }

        internal static void Pack(byte[,] src, int x0, int y0)
        {
            if (Raw.Length != 32 * 32) Raw = new byte[32 * 32];
            int w = src.GetLength(0), h = src.GetLength(1), i = 0;
            for (int y = y0; y < y0 + 32; y++)
                for (int x = x0; x < x0 + 32; x++, i++)
                    Raw[i] = x < w && y < h ? src[x, y] : (byte)0;
        }

        internal static object Begin(NetmsgId id) => Net.CreateWriter(id);

        internal static bool PutByte(object writer, byte b)
        {
            if (!(writer is NetDataWriter w)) return false;
            w.Put(b);
            return true;
        }

        internal static bool PutBytes(object writer, byte[] bytes)
        {
            if (!(writer is NetDataWriter w) || bytes == null) return false;
            w.Put(bytes);
            return true;
        }

        internal static bool Send(object writer, bool reliable, knetid playerId)
        {
            if (!(writer is NetDataWriter w) || !CanSend(playerId)) return false;
            Net.Server_SendTo(reliable ? DeliveryMethod.ReliableOrdered : DeliveryMethod.Unreliable, w, playerId);
            return true;
        }

        internal static void Note(Exception ex)
        {
            if (noted) return;
            noted = true;
            log.error("Chunk replacement failed, stock chunks are sent instead: " + ex);
        }
    }
}
