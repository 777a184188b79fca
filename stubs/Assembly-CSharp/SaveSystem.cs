// Stand-in for the game's own classes (Assembly-CSharp): the save files (zipped JSON).
using System.IO;
using System.IO.Compression;
using System.Text;

public static class SaveSystem
{
    public static bool loadedRun;

    public static string Unzip(byte[] bytes)
    {
        using (var input = new MemoryStream(bytes))
        using (var gz = new GZipStream(input, CompressionMode.Decompress))
        using (var reader = new StreamReader(gz, Encoding.UTF8))
            return reader.ReadToEnd();
    }

    public static byte[] Zip(string text)
    {
        using (var output = new MemoryStream())
        {
            using (var gz = new GZipStream(output, CompressionMode.Compress))
            {
                byte[] b = Encoding.UTF8.GetBytes(text);
                gz.Write(b, 0, b.Length);
            }
            return output.ToArray();
        }
    }

    /// <summary>Seconds played in the saved run.</summary>
    public static float savedRunTime;
}
