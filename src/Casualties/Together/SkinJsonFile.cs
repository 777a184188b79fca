/*
 * Reads a slot's skin.json, or the save.json inside a zip, and turns it into Unity sprites for
 * local pawns, PNG entries for sharing and a composited head preview. Each of the three paths
 * caches on a version key built from path, species, write time and length, so an edited file
 * rebuilds while repeated calls reuse the result. TryLoad keeps a single built skin and destroys
 * the previous skin's sprites and textures only after a replacement is ready. PreviewSprite keeps
 * one entry per slot path, and ToPngEntries keeps one list. LocalSkinLeft holds mirrored left
 * sprites in Pending until Link pairs them with right sprites through SkinFacing, and Reset
 * removes those links.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Casualties.Together;

// skin.json on disk.
internal static class SkinJsonFile
{
    internal const string SlotFileName = "skin.json";
    const string SaveEntryName = "save.json";

    /// <summary>
    /// Each counter rises once per real parse, so cache hits leave them unchanged.
    /// </summary>
    internal static int SpriteBuildCount;
    internal static int PngBuildCount;

    /// <summary>
    /// Keyed by slot path; each entry's Key holds the version key it was built from.
    /// </summary>
    static readonly Dictionary<string, PreviewEntry> Previews =
        new Dictionary<string, PreviewEntry>(System.StringComparer.Ordinal);
    // Whole rebuilt skin, keyed like Previews. Discarded whole when version changes.
    sealed class BuiltSkin
    {
        /// <summary>
        /// Version key this skin was built from; null when the file was missing at load time, which
        /// never matches a later lookup.
        /// </summary>
        internal string Key;
        /// <summary>
        /// Every texture behind Rights and Lefts, collected so DisposeBuilt can destroy them
        /// together.
        /// </summary>
        internal readonly List<Texture2D> Textures = new List<Texture2D>();
        internal Dictionary<string, Sprite> Rights;
        internal Dictionary<string, Sprite> Lefts;
        /// <summary>
        /// Names of wound views whose grid has a non-gray, mostly opaque pixel, as judged by
        /// HasColorPixels.
        /// </summary>
        internal HashSet<string> ColoredWound;
    }
    static BuiltSkin _built;

    /// <summary>
    /// Version key and result of the last successful ToPngEntries build. Failed builds do not
    /// update them.
    /// </summary>
    static string _entriesKey;
    static List<KeyValuePair<string, byte[]>> _entries;

    sealed class PreviewEntry
    {
        internal string Key;
        internal Sprite Sprite;
    }

    // The last view's live textures. One slot is disposed each time it is replaced.
    internal static bool TryLoad(string slotRoot, int species,
        out Dictionary<string, Sprite> rights, out Dictionary<string, Sprite> lefts,
        out HashSet<string> coloredWound, out string error)
    {
        error = null;
        string path = SlotPath(slotRoot);
        string key = VersionKey(path, species);
        // Same version already built: every pawn in the world shares it, so keep it.
        if (key != null && _built != null && _built.Key == key)
        {
            rights = _built.Rights;
            lefts = _built.Lefts;
            coloredWound = _built.ColoredWound;
            return true;
        }
        rights = null;
        lefts = null;
        coloredWound = null;
        string text;
        // On a read or parse failure the previous built skin stays alive and the outs stay null.
        if (!TryReadText(path, out text, out error)) return false;
        SkinJsonSet set;
        if (!SkinJson.TryParse(text, species, out set, out error)) return false;
        SpriteBuildCount++;

        BuiltSkin next = new BuiltSkin { Key = key };
        next.Rights = RightSprites(set, next.Textures, out next.ColoredWound);
        next.Lefts = new Dictionary<string, Sprite>(System.StringComparer.Ordinal);
        foreach (KeyValuePair<string, SkinGrid> pair in set.Left)
        {
            // Lefts only for views with a right within this set; wound views get none.
            if (IsWoundName(pair.Key) || !next.Rights.ContainsKey(pair.Key)) continue;
            // Left grids are flipped with Mirrored before they become sprites and are named with
            // the "_left" suffix.
            next.Lefts[pair.Key] = ToSprite(pair.Key + "_left", pair.Value.Mirrored(), next.Textures);
        }
        WarnBadColors(slotRoot, set);

        // Disposal comes after the new skin is complete. Sprites handed out by the previous call
        // are destroyed here, so callers must switch to the returned dictionaries.
        DisposeBuilt();
        _built = next;
        rights = next.Rights;
        lefts = next.Lefts;
        coloredWound = next.ColoredWound;
        return true;
    }

    // Previous view's sprites and textures.
    static void DisposeBuilt()
    {
        if (_built == null) return;
        foreach (Sprite s in _built.Rights.Values) UnityEngine.Object.Destroy(s);
        foreach (Sprite s in _built.Lefts.Values) UnityEngine.Object.Destroy(s);
        foreach (Texture2D t in _built.Textures) UnityEngine.Object.Destroy(t);
        _built = null;
    }

    // Server side: the same names as pngs, wound views under WoundView/.
    internal static List<KeyValuePair<string, byte[]>> ToPngEntries(string slotRoot, int species)
    {
        string key = VersionKey(SlotPath(slotRoot), species);
        // Cached per version.
        if (key != null && _entriesKey == key) return _entries;
        PngBuildCount++;
        List<KeyValuePair<string, byte[]>> entries = new List<KeyValuePair<string, byte[]>>();
        string text, err;
        SkinJsonSet set;
        if (!TryReadText(SlotPath(slotRoot), out text, out err) || !SkinJson.TryParse(text, species, out set, out err))
        {
            SpriteReplacerPlugin.Log.LogWarning("skin.json in " + slotRoot + " was not shared: " + err);
            // A failure returns an empty list without caching it, so the next call reads the file
            // again.
            return entries;
        }
        List<string> names = new List<string>(set.Right.Keys);
        // Ordinal sorting keeps the entry order the same for the same contents.
        names.Sort(System.StringComparer.Ordinal);
        foreach (string name in names)
        {
            entries.Add(RightPngEntry(name, set.Right[name]));
            SkinGrid left;
            if (IsWoundName(name) || !set.Left.TryGetValue(name, out left)) continue;
            // Left grids are encoded as stored, unmirrored, unlike the sprites TryLoad builds.
            // Wound views never get a left entry.
            entries.Add(new KeyValuePair<string, byte[]>("Body/" + name + "_left.png", Encode(left)));
        }
        _entriesKey = key;
        _entries = entries;
        return entries;
    }

    internal static string SlotPath(string slotRoot)
    {
        return Path.Combine(slotRoot, SlotFileName);
    }

    internal static bool Exists(string slotRoot)
    {
        // Null or empty roots are false without touching the disk.
        return !string.IsNullOrEmpty(slotRoot) && File.Exists(SlotPath(slotRoot));
    }

    // Path plus size and write time: a changed file misses the cache even on a coarse clock.
    static string VersionKey(string path, int species)
    {
        FileInfo info = new FileInfo(path);
        if (!info.Exists) return null;
        // For example "root/skin.json|1|<ticks>|2048"; the length still changes when an edit lands
        // within the same clock tick.
        return path + "|" + species + "|" + info.LastWriteTimeUtc.Ticks + "|" + info.Length;
    }

    // Composited head preview for the species panel, cached per version so the
    // panel does not re-read the json on every open.
    internal static Sprite PreviewSprite(string slotRoot, int species, string[] names, string[] eyeNames)
    {
        string path = SlotPath(slotRoot);
        string key = VersionKey(path, species);
        // A missing file returns null and leaves any cached entry in place.
        if (key == null) return null;
        PreviewEntry entry;
        Previews.TryGetValue(path, out entry);
        if (entry != null && entry.Key == key) return entry.Sprite;
        Sprite sprite = null;
        string text, err;
        SkinJsonSet set;
        JObject root;
        // TryParseV1 is enough here: the preview needs only right grids, so protocol and the left
        // section are not checked.
        if (TryReadText(path, out text, out err) && SkinJson.TryParseV1(text, species, out set, out root, out err))
        {
            // The first name in order that has an edited grid is used, with the first eye name
            // found; no match leaves the sprite null.
            foreach (string name in names)
            {
                SkinGrid head;
                if (!set.Right.TryGetValue(name, out head)) continue;
                SkinGrid eyes = null;
                foreach (string eye in eyeNames)
                    if (set.Right.TryGetValue(eye, out eyes)) break;
                // No texture list is passed, so the texture is reached through sprite.texture when
                // this entry is replaced.
                sprite = ToSprite(name + "_preview", ComposeHead(head, eyes), null);
                break;
            }
        }
        // The old preview is destroyed only after the new one is built.
        if (entry != null && entry.Sprite != null)
        {
            UnityEngine.Object.Destroy(entry.Sprite.texture);
            UnityEngine.Object.Destroy(entry.Sprite);
        }
        // Stored even when null so a skin without this portrait does not re-read every open.
        Previews[path] = new PreviewEntry { Key = key, Sprite = sprite };
        return sprite;
    }

    // Edited head with its eyes alpha-blended on top.
    internal static SkinGrid ComposeHead(SkinGrid head, SkinGrid eyes)
    {
        // When eyes are absent or a different size, the head grid itself is returned, not a copy.
        if (eyes == null || eyes.Width != head.Width || eyes.Height != head.Height) return head;
        SkinGrid outGrid = new SkinGrid { Width = head.Width, Height = head.Height,
            Rgba = (byte[])head.Rgba.Clone() };
        for (int i = 0; i < outGrid.Rgba.Length; i += 4)
        {
            // Standard "over" blend with eyes on top. Eyes red 255 at alpha 128 (fa≈0.502) over an
            // opaque head red 0 gives a=1 and red≈128.
            float fa = eyes.Rgba[i + 3] / 255f;
            float fb = outGrid.Rgba[i + 3] / 255f;
            float a = fa + fb * (1f - fa);
            // Where both pixels are fully transparent, the head's zero bytes are kept.
            if (a <= 0f) continue;
            for (int c = 0; c < 3; c++)
            {
                float rgb = (eyes.Rgba[i + c] * fa + outGrid.Rgba[i + c] * fb * (1f - fa)) / a;
                outGrid.Rgba[i + c] = (byte)Mathf.Clamp(Mathf.RoundToInt(rgb), 0, 255);
            }
            outGrid.Rgba[i + 3] = (byte)Mathf.Clamp(Mathf.RoundToInt(a * 255f), 0, 255);
        }
        return outGrid;
    }

    internal static SkinGrid GridFromPng(string path)
    {
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        try
        {
            // LoadImage resizes the 2x2 placeholder to the PNG's size. A failed decode returns
            // null, and the finally block still destroys the texture.
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path))) return null;
            Color32[] pix = texture.GetPixels32();
            SkinGrid grid = new SkinGrid { Width = texture.width, Height = texture.height, Rgba = new byte[pix.Length * 4] };
            for (int y = 0; y < grid.Height; y++)
            {
                for (int x = 0; x < grid.Width; x++)
                {
                    // Unity pixel rows run bottom-up, so row y of the top-down grid reads texture
                    // row Height-1-y.
                    Color32 p = pix[(grid.Height - 1 - y) * grid.Width + x];
                    int i = (y * grid.Width + x) * 4;
                    grid.Rgba[i] = p.r;
                    grid.Rgba[i + 1] = p.g;
                    grid.Rgba[i + 2] = p.b;
                    grid.Rgba[i + 3] = p.a;
                }
            }
            return grid;
        }
        finally
        {
            UnityEngine.Object.Destroy(texture);
        }
    }

    internal static string SourceOf(string path)
    {
        // An existing file is returned as is; otherwise the path is treated as a folder.
        return File.Exists(path) ? path : FindSource(path);
    }

    internal static bool IsSkinFileName(string path)
    {
        // Only the last extension counts, so "a.casutogether.zip" matches through ".zip".
        string ext = Path.GetExtension(path);
        return ext.Equals(".json", System.StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".zip", System.StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".casutogether", System.StringComparison.OrdinalIgnoreCase);
    }

    // Folder to the file inside it; skin.json is preferred over a save.
    internal static string FindSource(string folder)
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return null;
        // Exact names are tried first, skin.json before save.json.
        string[] names = { SlotFileName, SaveEntryName };
        foreach (string name in names)
        {
            string path = Path.Combine(folder, name);
            if (File.Exists(path)) return path;
        }
        // Patterns are tried in order. Within one pattern, the case-insensitive alphabetical first
        // match wins.
        string[] patterns = { "*.save.json", "*.casutogether.zip", "*.casutogether" };
        foreach (string pattern in patterns)
        {
            string[] found = Directory.GetFiles(folder, pattern);
            Array.Sort<string>(found, StringComparer.OrdinalIgnoreCase);
            if (found.Length > 0) return found[0];
        }
        return null;
    }

    internal static bool TryReadText(string path, out string text, out string error)
    {
        text = null;
        error = null;
        try
        {
            // Archives must contain a save.json entry at the root. Its uncompressed byte length is
            // checked against the character limit before reading.
            if (path.EndsWith(".zip", System.StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".casutogether", System.StringComparison.OrdinalIgnoreCase))
            {
                using (ZipArchive archive = ZipFile.OpenRead(path))
                {
                    ZipArchiveEntry entry = archive.GetEntry(SaveEntryName);
                    if (entry == null) { error = Path.GetFileName(path) + " has no " + SaveEntryName + "."; return false; }
                    if (entry.Length > SkinJson.MaxJsonChars) { error = SaveEntryName + " is larger than " + (SkinJson.MaxJsonChars / 1024 / 1024) + " MB."; return false; }
                    using (StreamReader reader = new StreamReader(entry.Open(), new UTF8Encoding(false)))
                        text = reader.ReadToEnd();
                    return true;
                }
            }
            FileInfo info = new FileInfo(path);
            // For a plain file the size in bytes is checked before the whole file is read.
            if (info.Length > SkinJson.MaxJsonChars) { error = info.Name + " is larger than " + (SkinJson.MaxJsonChars / 1024 / 1024) + " MB."; return false; }
            text = File.ReadAllText(path, new UTF8Encoding(false));
            return true;
        }
        catch (System.Exception e)
        {
            // Any exception, including a missing file or a corrupt archive, becomes error text
            // instead of propagating.
            error = "Cannot read " + Path.GetFileName(path) + ": " + e.Message;
            return false;
        }
    }

    internal static bool IsWoundName(string name)
    {
        return SkinImporter.WoundViewNames.Contains(name);
    }

    internal static Texture2D ToTexture(SkinGrid grid)
    {
        // The texture is the same size as the grid. Rows are flipped while copying so the sprite
        // is not upside down.
        Texture2D texture = new Texture2D(grid.Width, grid.Height, TextureFormat.RGBA32, false);
        texture.filterMode = FilterMode.Point; // 1px detail must not blur
        Color32[] pixels = new Color32[grid.Width * grid.Height];
        for (int y = 0; y < grid.Height; y++)
        {
            int dest = grid.Height - 1 - y; // grid is top-down, texture is bottom-up
            for (int x = 0; x < grid.Width; x++)
            {
                int i = (y * grid.Width + x) * 4;
                pixels[dest * grid.Width + x] = new Color32(
                    grid.Rgba[i], grid.Rgba[i + 1], grid.Rgba[i + 2], grid.Rgba[i + 3]);
            }
        }
        texture.SetPixels32(pixels);
        texture.Apply(false); // stays readable
        return texture;
    }

    /// <summary>
    /// Pivot is the center at 8 pixels per unit. When textures is null the caller must destroy
    /// sprite.texture itself, as PreviewSprite does.
    /// </summary>
    internal static Sprite ToSprite(string name, SkinGrid grid, List<Texture2D> textures)
    {
        Texture2D texture = ToTexture(grid);
        if (textures != null) textures.Add(texture);
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
            new Vector2(0.5f, 0.5f), 8f); // 8 PPU
        sprite.name = name;
        return sprite;
    }

    // A view counts as colored when a mostly opaque pixel is not gray.
    internal static bool HasColorPixels(SkinGrid grid)
    {
        // (200,200,200,255) is gray and does not count; (200,10,10,255) does. Pixels with alpha
        // below 128 are ignored.
        for (int i = 0; i < grid.Rgba.Length; i += 4)
            if (grid.Rgba[i + 3] >= 128
                && (grid.Rgba[i] != grid.Rgba[i + 1] || grid.Rgba[i + 1] != grid.Rgba[i + 2]))
                return true;
        return false;
    }

    internal static Dictionary<string, Sprite> RightSprites(SkinJsonSet set,
        List<Texture2D> textures, out HashSet<string> coloredWound)
    {
        Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>(System.StringComparer.Ordinal);
        coloredWound = new HashSet<string>(System.StringComparer.Ordinal);
        // Wound views become sprites like any other view and are additionally checked for color.
        foreach (KeyValuePair<string, SkinGrid> pair in set.Right)
        {
            sprites[pair.Key] = ToSprite(pair.Key, pair.Value, textures);
            if (IsWoundName(pair.Key) && HasColorPixels(pair.Value)) coloredWound.Add(pair.Key);
        }
        return sprites;
    }

    internal static void WarnBadColors(string slotRoot, SkinJsonSet set)
    {
        // Nothing is logged when every color parsed.
        if (set.BadColors > 0)
            SpriteReplacerPlugin.Log.LogWarning("skin.json in " + slotRoot + " has " + set.BadColors
                + " colors that are not #rrggbb or #rrggbbaa. They were left transparent.");
    }

    internal static KeyValuePair<string, byte[]> RightPngEntry(string name, SkinGrid grid)
    {
        // Wound views go under "WoundView/" and all others under "Body/", for example
        // "Body/head.png".
        return new KeyValuePair<string, byte[]>(EntryFolder(name) + "/" + name + ".png", Encode(grid));
    }

    static string EntryFolder(string name)
    {
        return IsWoundName(name) ? "WoundView" : "Body";
    }

    /// <summary>
    /// The temporary texture is destroyed even when PNG encoding throws.
    /// </summary>
    static byte[] Encode(SkinGrid grid)
    {
        Texture2D texture = ToTexture(grid);
        try
        {
            return texture.EncodeToPNG();
        }
        finally
        {
            UnityEngine.Object.Destroy(texture);
        }
    }
}

// Left-facing sprites waiting to be linked to their right-facing twins.
internal static class LocalSkinLeft
{
    /// <summary>
    /// Right sprites given a twin, kept so Reset can unlink each one.
    /// </summary>
    static readonly List<Sprite> LinkedRights = new List<Sprite>();
    /// <summary>
    /// Left sprites that were linked, used by IsLocalTwin.
    /// </summary>
    static readonly HashSet<Sprite> LinkedTwins = new HashSet<Sprite>();
    /// <summary>
    /// Left sprites keyed by their right-facing name until Link runs. A later entry for the same
    /// name replaces the earlier one.
    /// </summary>
    static readonly Dictionary<string, Sprite> Pending =
        new Dictionary<string, Sprite>(System.StringComparer.Ordinal);

    /// <summary>
    /// Clears links and the pending queue so a new load starts from nothing.
    /// </summary>
    internal static void Reset()
    {
        foreach (Sprite sprite in LinkedRights) SkinFacing.Unlink(sprite);
        LinkedRights.Clear();
        LinkedTwins.Clear();
        Pending.Clear();
    }

    internal static bool IsLocalTwin(Sprite sprite)
    {
        return sprite != null && LinkedTwins.Contains(sprite);
    }

    internal static void Add(string rightName, Sprite leftMirrored)
    {
        Pending[rightName] = leftMirrored;
    }

    /// <summary>
    /// Decodes a PNG, mirrors it in place and queues it under the right-facing name: "head_left"
    /// waits for "head". A failed decode destroys the texture, logs a warning and queues nothing.
    /// </summary>
    internal static void LoadFile(string file, string leftName)
    {
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        texture.filterMode = FilterMode.Point;
        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(file)))
        {
            UnityEngine.Object.Destroy(texture);
            SpriteReplacerPlugin.Log.LogWarning("Could not decode sprite: " + file);
            return;
        }
        SkinFacing.MirrorTexture(texture);
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
            new Vector2(0.5f, 0.5f), 8f); // 8 PPU
        sprite.name = leftName;
        Pending[SkinJson.RightNameOf(leftName)] = sprite;
    }

    /// <summary>
    /// Each pending left is linked once to the right sprite of the same name. Those without a match
    /// are destroyed with a warning, and the queue is emptied either way.
    /// </summary>
    internal static void Link(IReadOnlyDictionary<string, Sprite> rights)
    {
        foreach (KeyValuePair<string, Sprite> pair in Pending)
        {
            Sprite right;
            if (rights.TryGetValue(pair.Key, out right))
            {
                SkinFacing.Link(right, pair.Value);
                LinkedRights.Add(right);
                LinkedTwins.Add(pair.Value);
                continue;
            }
            SpriteReplacerPlugin.Log.LogWarning("Left-facing sprite " + pair.Value.name + " has no right-facing "
                + pair.Key + ". Skipped.");
            UnityEngine.Object.Destroy(pair.Value);
        }
        Pending.Clear();
    }
}
