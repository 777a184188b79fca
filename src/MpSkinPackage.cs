using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Casualties.Together;
using UnityEngine;

/// <summary>
/// A skin as it travels between players: a zip of Body/, Head/ and WoundView/ PNGs (left-facing views as
/// "name_left.png"), named by the SHA-256 of the zip, and the sprites built from it.
/// </summary>
internal sealed class MpSkinPackage
{
    private const int MaxEntries = 256;
    private const long MaxUnpackedBytes = 32L * 1024 * 1024;
    private static readonly DateTimeOffset EntryTime = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly string[] Folders = { "Body", "Head", "WoundView" };

    private readonly List<Texture2D> _textures = new List<Texture2D>();
    private readonly List<Sprite> _linkedRights = new List<Sprite>();
    private readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>(StringComparer.Ordinal);

    internal IReadOnlyDictionary<string, Sprite> Sprites { get { return _sprites; } }
    internal HashSet<string> ColoredWoundSprites { get; } = new HashSet<string>(StringComparer.Ordinal);
    internal int Species { get; set; }
    internal string SetName { get; private set; }
    internal string Hash { get; private set; }
    /// <summary>The hash of the entries' names and bytes: the same skin zipped twice has the same one.</summary>
    internal string ContentHash { get; private set; }
    internal byte[] Zip { get; private set; }
    internal string Protocol { get; private set; }

    /// <summary>Packs the active species' slot (its skin.json as PNGs, or its PNG folders); null when it holds nothing.</summary>
    internal static MpSkinPackage FromSlot(string slot)
    {
        if (SpriteReplacerPlugin.IsDefaultSlotName(slot)) return null;
        int species = SpriteReplacerPlugin.ActiveSpecies;
        string root = SpriteReplacerPlugin.SlotDirectory(slot, species);
        List<KeyValuePair<string, byte[]>> entries = new List<KeyValuePair<string, byte[]>>();
        if (SkinJsonFile.Exists(root))
        {
            entries.AddRange(SkinJsonFile.ToPngEntries(root, species));
        }
        else
        {
            foreach (string folder in Folders)
            {
                string dir = Path.Combine(root, folder);
                if (!Directory.Exists(dir)) continue;
                string[] files = Directory.GetFiles(dir, "*.png");
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string file in files)
                {
                    entries.Add(new KeyValuePair<string, byte[]>(folder + "/" + Path.GetFileName(file), File.ReadAllBytes(file)));
                }
            }
        }
        if (entries.Count == 0) return null;
        byte[] zip;
        using (MemoryStream stream = new MemoryStream())
        {
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (KeyValuePair<string, byte[]> entry in entries)
                {
                    ZipArchiveEntry zipEntry = archive.CreateEntry(entry.Key, CompressionLevel.Optimal);
                    // A fixed time keeps the zip, and so its hash, the same for the same skin.
                    zipEntry.LastWriteTime = EntryTime;
                    using (Stream output = zipEntry.Open()) output.Write(entry.Value, 0, entry.Value.Length);
                }
            }
            zip = stream.ToArray();
        }
        MpSkinPackage package = FromZip(zip, Sha256(zip), SlotFolders.DisplayName(slot));
        if (package != null) package.Species = species;
        return package;
    }

    /// <summary>
    /// Builds the sprites of a received zip. Null when the hash does not match the bytes or the zip cannot be
    /// read; entries that are not known sprite PNGs are skipped.
    /// </summary>
    internal static MpSkinPackage FromZip(byte[] zip, string hash, string setName)
    {
        if (zip == null || zip.Length == 0 || !MpSkinCache.IsHash(hash)
            || !string.Equals(Sha256(zip), hash, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        MpSkinPackage package = new MpSkinPackage { Hash = hash.ToLowerInvariant(), SetName = setName ?? string.Empty, Zip = zip, Protocol = MpSkinProtocol.Current };
        Dictionary<string, Sprite> lefts = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        List<string> content = new List<string>();
        try
        {
            using (ZipArchive archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
            {
                if (archive.Entries.Count > MaxEntries) return null;
                long unpacked = 0;
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    unpacked += entry.Length;
                    if (unpacked > MaxUnpackedBytes) { package.Dispose(); return null; }
                    string[] parts = entry.FullName.Split('/');
                    if (parts.Length != 2 || Array.IndexOf(Folders, parts[0]) < 0
                        || !parts[1].EndsWith(".png", StringComparison.OrdinalIgnoreCase)) continue;
                    string name = parts[1].Substring(0, parts[1].Length - 4);
                    if (!SkinImporter.IsPackableSpriteName(name)) continue;
                    byte[] png;
                    using (Stream input = entry.Open())
                    using (MemoryStream copy = new MemoryStream())
                    {
                        input.CopyTo(copy);
                        png = copy.ToArray();
                    }
                    bool left = SkinJson.IsLeftName(name);
                    Sprite sprite = package.Build(name, png, left);
                    if (sprite == null) continue;
                    content.Add(entry.FullName + ":" + Sha256(png));
                    if (left)
                    {
                        lefts[SkinJson.RightNameOf(name)] = sprite;
                    }
                    else
                    {
                        package._sprites[name] = sprite;
                        if (parts[0] == "WoundView" && HasColor(sprite.texture)) package.ColoredWoundSprites.Add(name);
                    }
                }
            }
        }
        catch (Exception)
        {
            package.Dispose();
            return null;
        }
        foreach (KeyValuePair<string, Sprite> pair in lefts)
        {
            Sprite right;
            if (package._sprites.TryGetValue(pair.Key, out right))
            {
                SkinFacing.Link(right, pair.Value);
                package._linkedRights.Add(right);
            }
        }
        content.Sort(StringComparer.Ordinal);
        package.ContentHash = Sha256(Encoding.UTF8.GetBytes(string.Join("\n", content)));
        return package;
    }

    private Sprite Build(string name, byte[] png, bool left)
    {
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        texture.filterMode = FilterMode.Point;
        if (!ImageConversion.LoadImage(texture, png) || texture.width > SkinJson.MaxSide || texture.height > SkinJson.MaxSide)
        {
            UnityEngine.Object.Destroy(texture);
            return null;
        }
        // Left-facing views travel as drawn and are mirrored here, like a local "_left" PNG.
        if (left) SkinFacing.MirrorTexture(texture);
        _textures.Add(texture);
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 8f);
        sprite.name = name;
        return sprite;
    }

    private static bool HasColor(Texture2D texture)
    {
        Color32[] pixels = texture.GetPixels32();
        byte[] rgba = new byte[pixels.Length * 4];
        for (int i = 0; i < pixels.Length; i++)
        {
            rgba[i * 4] = pixels[i].r;
            rgba[i * 4 + 1] = pixels[i].g;
            rgba[i * 4 + 2] = pixels[i].b;
            rgba[i * 4 + 3] = pixels[i].a;
        }
        return SkinJsonFile.HasColorPixels(new SkinGrid { Width = texture.width, Height = texture.height, Rgba = rgba });
    }

    internal static string Sha256(byte[] data)
    {
        using (SHA256 sha = SHA256.Create())
        {
            byte[] digest = sha.ComputeHash(data);
            StringBuilder hex = new StringBuilder(digest.Length * 2);
            foreach (byte b in digest) hex.Append(b.ToString("x2"));
            return hex.ToString();
        }
    }

    /// <summary>Unlinks the left-facing twins and destroys the sprites and textures.</summary>
    internal void Dispose()
    {
        foreach (Sprite right in _linkedRights) SkinFacing.Unlink(right);
        _linkedRights.Clear();
        foreach (Sprite sprite in _sprites.Values) UnityEngine.Object.Destroy(sprite);
        _sprites.Clear();
        foreach (Texture2D texture in _textures) UnityEngine.Object.Destroy(texture);
        _textures.Clear();
    }
}
