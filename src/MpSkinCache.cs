using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Shared skins on disk, one zip per content hash, so a skin seen once is not downloaded again. The folder is
/// kept under its size limit by dropping the oldest files first.
/// </summary>
internal sealed class MpSkinCache
{
    private readonly string _folder;
    private readonly long _maxBytes;

    internal MpSkinCache(string folder, long maxBytes)
    {
        _folder = folder;
        _maxBytes = maxBytes;
    }

    /// <summary>A SHA-256 in hex: 64 characters 0-9, a-f (either case).</summary>
    internal static bool IsHash(string hash)
    {
        if (hash == null || hash.Length != 64) return false;
        foreach (char c in hash)
        {
            if (!Uri.IsHexDigit(c)) return false;
        }
        return true;
    }

    private string PathOf(string hash)
    {
        return Path.Combine(_folder, hash.ToLowerInvariant() + ".zip");
    }

    internal void Store(string hash, byte[] zip)
    {
        if (!IsHash(hash) || zip == null || zip.Length == 0 || zip.LongLength > _maxBytes) return;
        Directory.CreateDirectory(_folder);
        string path = PathOf(hash);
        if (!File.Exists(path)) File.WriteAllBytes(path, zip);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
        Trim();
    }

    internal bool TryRead(string hash, out byte[] zip)
    {
        zip = null;
        if (!IsHash(hash)) return false;
        string path = PathOf(hash);
        if (!File.Exists(path)) return false;
        zip = File.ReadAllBytes(path);
        return true;
    }

    internal void Remove(string hash)
    {
        if (!IsHash(hash)) return;
        string path = PathOf(hash);
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>Deletes every cached skin; returns how many there were.</summary>
    internal int Clear()
    {
        if (!Directory.Exists(_folder)) return 0;
        string[] files = Directory.GetFiles(_folder, "*.zip");
        foreach (string file in files) File.Delete(file);
        return files.Length;
    }

    internal long TotalBytes()
    {
        if (!Directory.Exists(_folder)) return 0;
        long total = 0;
        foreach (string file in Directory.GetFiles(_folder, "*.zip")) total += new FileInfo(file).Length;
        return total;
    }

    private void Trim()
    {
        List<FileInfo> files = new List<FileInfo>();
        foreach (string file in Directory.GetFiles(_folder, "*.zip")) files.Add(new FileInfo(file));
        long total = 0;
        foreach (FileInfo file in files) total += file.Length;
        // Oldest first.
        files.Sort((a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
        for (int i = 0; i < files.Count && total > _maxBytes; i++)
        {
            total -= files[i].Length;
            files[i].Delete();
        }
    }
}
