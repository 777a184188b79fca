using System.IO;
using System.IO.Compression;

namespace DraraVan
{
    // Deflate for chunk data: a result no smaller than the input counts as a failure (stock is sent).
    internal static class FixUtilCompressDeflate
    {
        internal static bool Try(byte[] raw, out byte[] z)
        {
            z = null;
            if (raw == null || raw.Length == 0) return false;
            using (var output = new MemoryStream())
            {
                using (var deflate = new DeflateStream(output, CompressionLevel.Fastest, true))
                    deflate.Write(raw, 0, raw.Length);
                if (output.Length >= raw.Length) return false;
                z = output.ToArray();
                return true;
            }
        }

        internal static byte[] Inflate(byte[] z, int size)
        {
            var raw = new byte[size];
            using (var input = new MemoryStream(z))
            using (var deflate = new DeflateStream(input, CompressionMode.Decompress))
            {
                int read = 0, n;
                while (read < size && (n = deflate.Read(raw, read, size - read)) > 0) read += n;
            }
            return raw;
        }
    }
}
