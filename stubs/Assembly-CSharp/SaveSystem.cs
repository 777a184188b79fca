// Stand-in for the game's own classes (Assembly-CSharp): the save files (zipped JSON).
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Runtime.CompilerServices;
using UnityEngine;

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

    /// <summary>Where the run is saved.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetSavePath() => Path.Combine(Application.persistentDataPath, "save.sv");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool HasSave() => File.Exists(GetSavePath());

    /// <summary>Saves the run: the depth ("biome") and the local body's held and worn items (by id and slot).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SaveGame()
    {
        Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        var sb = new StringBuilder("{");
        sb.Append("\"biome\":").Append(WorldGeneration.world != null ? WorldGeneration.world.biomeDepth : 0);
        sb.Append(",\"held\":[");
        if (body != null)
            for (int i = 0; i < body.slots.Length; i++)
            {
                Item it = body.GetItem(i);
                if (it == null) continue;
                if (sb[sb.Length - 1] != '[') sb.Append(',');
                sb.Append("{\"id\":\"").Append(it.id).Append("\",\"slot\":").Append(i).Append('}');
            }
        sb.Append("],\"worn\":[");
        if (body != null)
            foreach (Item w in body.GetAllWearables())
            {
                if (sb[sb.Length - 1] != '[') sb.Append(',');
                sb.Append('"').Append(w.id).Append('"');
            }
        sb.Append("]}");
        string path = GetSavePath();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, Zip(sb.ToString()));
    }

    /// <summary>Loads the save: the world's depth, and into the local body its items are made again and put where they were.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadGame()
    {
        if (!HasSave()) return;
        Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        string json = Unzip(File.ReadAllBytes(GetSavePath()));
        var root = Newtonsoft.Json.Linq.JObject.Parse(json);
        loadedRun = true;
        if (WorldGeneration.world != null && root["biome"] != null) WorldGeneration.world.biomeDepth = (int)root["biome"];
        if (body == null) return;
        foreach (var h in root["held"] ?? new Newtonsoft.Json.Linq.JArray())
        {
            GameObject go = Utils.Create((string)h["id"], body.transform.position, 0f);
            if (go != null && go.TryGetComponent(out Item item)) body.PickUpItem(item, (int)h["slot"], true);
        }
        foreach (var w in root["worn"] ?? new Newtonsoft.Json.Linq.JArray())
        {
            GameObject go = Utils.Create((string)w, body.transform.position, 0f);
            if (go != null && go.TryGetComponent(out Item item)) body.WearWearable(item);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TryLoadGame()
    {
        if (!HasSave()) return false;
        LoadGame();
        return true;
    }
}
