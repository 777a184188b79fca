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
        RunSettings settings = PreRunScript.instance != null ? PreRunScript.instance.runSettings : WorldGeneration.runSettings;
        return JsonConvert.SerializeObject(settings);
    }

    /// <summary>Starts the game's load of a generated run (a new one, or the saved one when loadSave).</summary>
    public static void LoadVanillaGeneratedWorld(bool loadSave)
    {
        PreRunScript prs = PreRunScript.instance;
        if (prs == null) return;
        prs.runSettings.tutorial = false;
        prs.StartCoroutine("WaitLoad");
    }

    /// <summary>Starts the game's load of the tutorial.</summary>
    public static void LoadVanillaTutorialWorld(bool startedByHost)
    {
        PreRunScript prs = PreRunScript.instance;
        if (prs == null) return;
        prs.runSettings.tutorial = true;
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

    /// <summary>Raised once the local world has finished generating.</summary>
    public static event System.Action OnWorldgenFinish;

    /// <summary>The run's settings by name (what the host chose for this run).</summary>
    public static System.Collections.Generic.Dictionary<string, object> runSettings = new System.Collections.Generic.Dictionary<string, object>();
}
