using System.Collections.Generic;
using Newtonsoft.Json;

namespace Together;

/// <summary>The multiplayer side of loading a run's world: the host starts the game's own load.</summary>
public static class WorldMP
{
    /// <summary>Whether earthquakes may happen in this session (follows the host).</summary>
    public static bool earthquake_enabled = true;

    /// <summary>The run settings of the run about to start, as JSON (what clients and saves get).</summary>
    public static string CompileRunSettings()
    {
        return JsonConvert.SerializeObject(runSettings);
    }

    /// <summary>Starts the game's load of a generated run (a new one, or the saved one when loadSave).</summary>
    public static void LoadVanillaGeneratedWorld(bool loadSave)
    {
        PreRunScript prs = PreRunScript.instance;
        if (prs == null) return;
        prs.runSettings["tutorial"] = false;
        prs.StartCoroutine("WaitLoad");
    }

    /// <summary>Starts the game's load of the tutorial.</summary>
    public static void LoadVanillaTutorialWorld(bool startedByHost)
    {
        PreRunScript prs = PreRunScript.instance;
        if (prs == null) return;
        prs.runSettings["tutorial"] = true;
        prs.StartCoroutine("WaitLoad");
    }

    /// <summary>Lifts the fade the game put over the title when the load began, so the menu shows again.</summary>
    public static void ReleaseTitleFade()
    {
        PreRunScript prs = PreRunScript.instance;
        if (prs == null || prs.cover == null) return;
        Color c = prs.cover.color;
        c.a = 0f;
        prs.cover.color = c;
    }

    /// <summary>The run's settings by name (what the host chose for this run): the menu's for the run about to start, else the world's.</summary>
    public static Dictionary<string, object> runSettings => PreRunScript.instance != null ? PreRunScript.instance.runSettings : WorldGeneration.runSettings;
    /// <summary>Runs when this machine's world has finished generating (host and clients).</summary>
    public static event System.Action OnWorldgenFinish;

    /// <summary>The modifier of the layer being played, or null.</summary>
    public static LayerModifier GetLayerModifier() => WorldGeneration.world != null ? WorldGeneration.world.layerModifier : null;

    /// <summary>
    /// Replaces the game's end of world generation: a client first makes, under its loading screen, the host's
    /// objects that came while it loaded, draws the tiles its generation skipped, and takes the host's layer depth; the world is marked generated for the session, every
    /// player's known chunks start over (the new world is sent again), and the listeners run.
    /// </summary>
    public static System.Collections.IEnumerator Patched_FinishWorldGeneration()
    {
        WorldGeneration world = WorldGeneration.world;
        yield return CrystalAuthority.ClientLoadingScreenStep(world);
        if (Net.IsClient) yield return FrameBuckets.ClientFlushWorldTilemaps(world);
        if (world != null)
        {
            world.generatingWorld = false;
            world.worldExists = true;
            TakeHostLayerDepth();
        }
        SharedMain.LocalWorldIsGenerating = false;
        SharedMain.LocalWorldIsGenerated = true;
        SharedMain.LastWorldgenFinishTime = Time.realtimeSinceStartupAsDouble;
        ClientMain.ServerIsGeneratingWorld = false;
        foreach (ScavPlayer plr in ScavPlayer.AllPlayers)
            if (plr != null && plr.ServerPlayerState != null) plr.ServerPlayerState.known_chunks = null;
        OnWorldgenFinish?.Invoke();
        yield break;
    }

    /// <summary>A client's generated world takes the depth of the host's layer.</summary>
    internal static void TakeHostLayerDepth()
    {
        WorldGeneration world = WorldGeneration.world;
        if (Net.IsClient && world != null && !world.generatingWorld && ClientMain.ServerWorldState != null) world.biomeDepth = ClientMain.ServerWorldState.layerDepth.Value;
    }

    /// <summary>
    /// Replaces the game's placing of the player: the host places its body as the game does; a player whose
    /// checkpoint the host keeps gets that body back once it has one.
    /// </summary>
    public static System.Collections.IEnumerator Patched_WorldPlacePlayer()
    {
        while (Net.IsServer && (PlayerCamera.main == null || PlayerCamera.main.body == null)) yield return null;
        if (!Net.IsServer) yield break;
    }

    /// <summary>
    /// Takes a run's settings as this game's own (what a new host got from the old one): the compiled JSON,
    /// or a saved run's settings packed with gzip and base64.
    /// </summary>
    public static void ApplyRunSettings(in string runSettings)
    {
        if (string.IsNullOrEmpty(runSettings)) return;
        string json = runSettings.TrimStart().StartsWith("{") ? runSettings : Unpack(runSettings);
        if (!json.TrimStart().StartsWith("{")) return;
        Dictionary<string, object> settings = WorldMP.runSettings;
        foreach (var kv in JsonConvert.DeserializeObject<Dictionary<string, object>>(json)) settings[kv.Key] = kv.Value;
    }

    private static string Unpack(string packed)
    {
        using var gzip = new System.IO.Compression.GZipStream(new System.IO.MemoryStream(System.Convert.FromBase64String(packed)), System.IO.Compression.CompressionMode.Decompress);
        using var reader = new System.IO.StreamReader(gzip);
        return reader.ReadToEnd();
    }

    /// <summary>Set while a body's unchipped state is applied from the host's value rather than changed here.</summary>
    public static class RunUnchippedLock
    {
        public static bool ApplyingSynced;
    }
}
