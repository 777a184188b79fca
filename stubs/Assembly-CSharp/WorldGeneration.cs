// Stand-in for the game's own classes (Assembly-CSharp): the world generator of a run (one per game scene).
using UnityEngine;

public class WorldGeneration : MonoBehaviour
{
    public static WorldGeneration world;
    public static RunSettings runSettings = new RunSettings();

    public int biomeDepth;
    public float halfHeight = 100f;
    public bool cutsceneActive;
    public bool isMercRun;
    public bool canStartMercRun;
    public int endlessLoops;
    public bool allowEarthquakes = true;

    void Awake() { world = this; }
    void OnDestroy() { if (world == this) world = null; }

    // ---- layers: generating, the exit panel, regenerating, and the endings ----
    public GameObject savePanel;
    public bool doingRegen;
    public bool generatingWorld;
    public bool worldExists = true;
    public bool gameWon;
    public int saves;
    public SpriteRenderer cutsceneUnder, cutsceneOver;
    public Sprite[] cutsceneImages = new Sprite[12];
    /// <summary>Which ending coroutine ran last (for the stand-in's callers to see).</summary>
    public string lastEnding;
    public bool lineOfSight = true;
    private Coroutine cutsceneCoroutine;

    public bool lineOfSightEnabled
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => lineOfSight;
    }

    /// <summary>Opens the layer-finish panel when the local body reaches the exit.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void Update() { }

    /// <summary>Saves the run and goes back to the menu.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SaveAndExit()
    {
        saves++;
        if (savePanel != null) savePanel.SetActive(false);
    }

    /// <summary>Builds the next layer (or this one again): the old one goes, a new one is generated.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public System.Collections.IEnumerator RegenerateWorld(bool sameLayer)
    {
        doingRegen = true;
        generatingWorld = true;
        yield return null;
        if (!sameLayer) biomeDepth++;
        generatingWorld = false;
        doingRegen = false;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public System.Collections.IEnumerator EscapeEnding() { lastEnding = "escape"; SetGameWon(); yield return PlayerCamera.main != null ? PlayerCamera.main.StartCoroutine(PlayerCamera.main.EndSequence(2)) : null; }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public System.Collections.IEnumerator MercEnding() { lastEnding = "merc"; yield break; }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public System.Collections.IEnumerator SurfaceBreachCutscene() { lastEnding = "surfacebreach"; yield break; }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public System.Collections.IEnumerator BiopodEnding() { lastEnding = "biopod"; yield return PlayerCamera.main != null ? PlayerCamera.main.StartCoroutine(PlayerCamera.main.EndSequence(1)) : null; }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public System.Collections.IEnumerator BiopodEndingAlt() { lastEnding = "biopodalt"; yield break; }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public System.Collections.IEnumerator BiopodEndingAlt2() { lastEnding = "biopodalt2"; yield break; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetGameWon() { gameWon = true; }

    /// <summary>A run setting by name ("endless", "minigamehandshake", ...).</summary>
    public static readonly System.Collections.Generic.Dictionary<string, float> runSettingValues = new System.Collections.Generic.Dictionary<string, float>();
    public static bool GetRunSettingBool(string name) => runSettingValues.TryGetValue(name, out float v) && v != 0f;
    public static float GetRunSettingFloat(string name) => runSettingValues.TryGetValue(name, out float v) ? v : 1f;
    /// <summary>Blocks along a chunk's side.</summary>
    public static int CHUNKSIZE = 32;
    public float halfWidth = 100f;

    /// <summary>The block under a world position: world (0,0) is the block (halfWidth, halfHeight).</summary>
    public Vector2Int WorldToBlockPos(Vector2 pos) => new Vector2Int(Mathf.FloorToInt(pos.x + halfWidth), Mathf.FloorToInt(pos.y + halfHeight));
    public Vector2Int BlockToChunkPos(Vector2Int block) => new Vector2Int(Mathf.FloorToInt(block.x / (float)CHUNKSIZE), Mathf.FloorToInt(block.y / (float)CHUNKSIZE));
}
