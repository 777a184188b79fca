/*
 * Turns skin.json text into top-down RGBA pixel grids keyed by sprite name, without touching Unity
 * objects or files. TryParse first runs TryParseV1, which parses the JSON and fills Right from the
 * "skins" section. It then asks MpSkinProtocol whether the protocol is readable and whether a
 * "left" section should fill Left. ReadSection maps each body and view position to a name through
 * SkinJsonNames.Species[species]. Each view is either a full row array or a packed
 * size-plus-changes object. Unreadable colors never fail a parse; they raise the shared BadColors
 * count and leave the pixel transparent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Casualties.Together;

// skin.json text to grids. No Unity objects, no file paths, safe to test.
internal sealed class SkinGrid
{
    /// <summary>
    /// Rgba holds Width*Height*4 bytes in r,g,b,a order, row by row from the top, so pixel (x,y)
    /// starts at (y*Width+x)*4.
    /// </summary>
    internal int Width, Height;
    internal byte[] Rgba;

    /// <summary>
    /// Returns a horizontally flipped copy and leaves this grid unchanged. For Width 4, column 0
    /// lands in column 3 and column 1 in column 2.
    /// </summary>
    internal SkinGrid Mirrored()
    {
        SkinGrid o = new SkinGrid { Width = Width, Height = Height, Rgba = new byte[Rgba.Length] };
        for (int y = 0; y < Height; y++)
        for (int x = 0; x < Width; x++)
        {
            int s = (y * Width + x) * 4, d = (y * Width + (Width - 1 - x)) * 4;
            System.Array.Copy(Rgba, s, o.Rgba, d, 4);
        }
        return o;
    }
}

/// <summary>
/// Right is filled from "skins" and Left from "left". BadColors is one counter for both, because
/// ReadSection receives the same set for each section.
/// </summary>
internal sealed class SkinJsonSet
{
    internal readonly Dictionary<string, SkinGrid> Right =
        new Dictionary<string, SkinGrid>(System.StringComparer.Ordinal);
    internal readonly Dictionary<string, SkinGrid> Left =
        new Dictionary<string, SkinGrid>(System.StringComparer.Ordinal);
    internal int BadColors;
}

internal static class SkinJson
{
    internal const string LeftSuffix = "_left";
    internal const int MaxJsonChars = 24 * 1024 * 1024;
    internal const int MaxSide = 512;

    /// <summary>
    /// The name must have text before the suffix, so "head_left" matches but "_left" alone does
    /// not.
    /// </summary>
    internal static bool IsLeftName(string name)
    {
        return name != null && name.Length > LeftSuffix.Length
            && name.EndsWith(LeftSuffix, System.StringComparison.Ordinal);
    }

    /// <summary>
    /// "head_left" becomes "head"; any other name, null included, comes back unchanged.
    /// </summary>
    internal static string RightNameOf(string leftName)
    {
        return IsLeftName(leftName) ? leftName.Substring(0, leftName.Length - LeftSuffix.Length) : leftName;
    }

    /// <summary>
    /// A readable V1 body still fails here when the protocol is unknown, and set is nulled so
    /// callers never see a half-accepted result.
    /// </summary>
    internal static bool TryParse(string json, int species, out SkinJsonSet set, out string error)
    {
        JObject root;
        if (!TryParseV1(json, species, out set, out root, out error)) return false;
        string version;
        bool leftPresent;
        if (!MpSkinProtocol.TryReadVersion(root, out version, out leftPresent))
        {
            set = null;
            error = "Skin file has protocol '" + root["skinProtocol"] + "' this build cannot read.";
            return false;
        }
        if (leftPresent)
            ReadSection(root["left"] as JObject, SpeciesId(species), species, set.Left, set);
        return true;
    }

    /// <summary>
    /// The index is the species number passed to TryParse and TryParseV1.
    /// </summary>
    static readonly string[] SpeciesIds = { "expie", "milky", "dune" };

    internal static string SpeciesId(int species)
    {
        if (species < 0 || species >= SpeciesIds.Length) return null;
        return SpeciesIds[species];
    }

    // Parse against the canonical name grid. Lenient per sprite: missing or odd names are skipped.
    internal static bool TryParseV1(string json, int species, out SkinJsonSet set, out JObject root, out string error)
    {
        set = null;
        root = null;
        error = null;
        string id = SpeciesId(species);
        if (id == null)
        {
            error = "Unknown species " + species + ".";
            return false;
        }
        // The limit counts characters, not bytes; 24*1024*1024 characters is reported as 24 MB.
        if (string.IsNullOrEmpty(json) || json.Length > MaxJsonChars)
        {
            error = "Skin file is empty or larger than " + (MaxJsonChars / 1024 / 1024) + " MB.";
            return false;
        }
        try
        {
            root = JObject.Parse(json);
        }
        catch (System.Exception e)
        {
            error = "Skin file is not valid JSON: " + e.Message;
            return false;
        }
        SkinJsonSet s = new SkinJsonSet();
        // Only the array under this species id is read; sprites listed for other species are
        // ignored.
        ReadSection(root["skins"] as JObject, id, species, s.Right, s);
        // Valid JSON is still rejected when no grid for this species could be read.
        if (s.Right.Count == 0)
        {
            error = "Skin file has no sprites for " + id + ".";
            return false;
        }
        set = s;
        return true;
    }

    // Only reads what the name grid asks for. The first time a name is set it wins.
    static void ReadSection(JObject section, string id, int species, Dictionary<string, SkinGrid> into, SkinJsonSet counters)
    {
        JArray bodies = section?[id] as JArray;
        if (bodies == null) return;
        // grid[b][v] is the sprite name at body b, view v; positions past the name grid are
        // ignored.
        string[][] grid = SkinJsonNames.Species[species];
        for (int b = 0; b < bodies.Count && b < grid.Length; b++)
        {
            if (!(bodies[b] is JArray views)) continue;
            for (int v = 0; v < views.Count && v < grid[b].Length; v++)
            {
                string name = grid[b][v];
                // A null name skips that position. A name already present keeps the grid from the
                // first position that parsed, while a position that gave null leaves the name open
                // for a later one.
                if (name == null || into.ContainsKey(name)) continue;
                SkinGrid edited = ReadGrid(views[v], counters);
                if (edited != null) into[name] = edited;
            }
        }
    }

    /// <summary>
    /// Any other token, such as a string or null, yields null and the sprite keeps its stock art.
    /// </summary>
    static SkinGrid ReadGrid(JToken token, SkinJsonSet counters)
    {
        if (token is JArray rows) return ReadRows(rows, counters);
        if (token is JObject packed) return ReadPacked(packed, counters);
        return null; // null = unchanged
    }

    static SkinGrid ReadRows(JArray rows, SkinJsonSet counters)
    {
        // Width comes from the first row and every later row must match it. Bad colors counted
        // before a ragged row stay counted even though the grid is dropped.
        int height = rows.Count;
        if (height < 1 || height > MaxSide) return null;
        JArray first = rows[0] as JArray;
        int width = first == null ? 0 : first.Count;
        if (width < 1 || width > MaxSide) return null;
        SkinGrid grid = NewGrid(width, height);
        for (int y = 0; y < height; y++)
        {
            if (!(rows[y] is JArray row) || row.Count != width) return null; // ragged: skip whole grid
            for (int x = 0; x < width; x++) SetPixel(grid, x, y, row[x], counters);
        }
        return grid;
    }

    static SkinGrid ReadPacked(JObject packed, SkinJsonSet counters)
    {
        // Sizes are cast from double, so 8.9 becomes 8. A missing or unreadable size becomes 0 and
        // rejects the grid.
        int width = (int)NumberOf(packed["w"]).GetValueOrDefault();
        int height = (int)NumberOf(packed["h"]).GetValueOrDefault();
        if (width < 1 || height < 1 || width > MaxSide || height > MaxSide) return null;
        SkinGrid grid = NewGrid(width, height);
        JArray changes = packed["c"] as JArray;
        // Without a change list the grid stays the given size and fully transparent.
        if (changes == null) return grid;
        foreach (JToken change in changes)
        {
            if (!(change is JArray c) || c.Count < 3) continue;
            // Each change is [x, y, color], and items after the third are ignored. Missing
            // coordinates default to -1 and are rejected with out-of-range ones. A later change to
            // the same pixel overwrites an earlier one.
            int x = (int)NumberOf(c[0]).GetValueOrDefault(-1);
            int y = (int)NumberOf(c[1]).GetValueOrDefault(-1);
            if (x < 0 || y < 0 || x >= width || y >= height) continue;
            SetPixel(grid, x, y, c[2], counters);
        }
        return grid;
    }

    // A value that cannot be read as a number counts as missing.
    static double? NumberOf(JToken token)
    {
        try { return token?.Value<double?>(); }
        catch (System.Exception) { return null; }
    }

    static SkinGrid NewGrid(int width, int height)
    {
        // New bytes are all zero, meaning transparent black. At the 512 cap this is 512*512*4 =
        // 1,048,576 bytes.
        return new SkinGrid { Width = width, Height = height, Rgba = new byte[width * height * 4] };
    }

    // Null means untouched; non-string colors and bad hex both count as bad.
    static void SetPixel(SkinGrid grid, int x, int y, JToken color, SkinJsonSet counters)
    {
        // A JSON null or absent color leaves the pixel transparent and is not counted as bad.
        if (color == null || color.Type == JTokenType.Null) return;
        byte r, g, b, a;
        if (color.Type != JTokenType.String || !TryParseColor(color.Value<string>(), out r, out g, out b, out a))
        {
            counters.BadColors++;
            return;
        }
        int i = (y * grid.Width + x) * 4;
        grid.Rgba[i] = r;
        grid.Rgba[i + 1] = g;
        grid.Rgba[i + 2] = b;
        grid.Rgba[i + 3] = a;
    }

    internal static bool TryParseColor(string text, out byte r, out byte g, out byte b, out byte a)
    {
        // Outputs matter only when this returns true.
        r = g = b = a = 0;
        if (text == null || (text.Length != 7 && text.Length != 9) || text[0] != '#') return false;
        if (!TryHex(text, 1, out r) || !TryHex(text, 3, out g) || !TryHex(text, 5, out b)) return false;
        // A 7-character color is opaque: "#ff8000" gives r=255, g=128, b=0, a=255, while
        // "#ff800080" sets a=128.
        a = 255;
        return text.Length == 7 || TryHex(text, 7, out a);
    }

    static bool TryHex(string text, int at, out byte value)
    {
        return byte.TryParse(text.Substring(at, 2), NumberStyles.HexNumber,
            CultureInfo.InvariantCulture, out value);
    }
}
