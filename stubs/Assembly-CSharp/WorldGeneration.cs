// Stand-in for the game's own classes (Assembly-CSharp): the world generator of a run (one per game scene).
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class WorldGeneration : MonoBehaviour
{
    public static WorldGeneration world;
    public static System.Collections.Generic.Dictionary<string, object> runSettings = new System.Collections.Generic.Dictionary<string, object>();

    public int biomeDepth;
    public float halfHeight = 100f;
    public bool cutsceneActive;
    public bool isMercRun;
    public bool canStartMercRun;
    public int endlessLoops;
    public bool allowEarthquakes = true;

    void Awake() { world = this; ambientLight = new GameObject("Ambient Light").AddComponent<Light2D>(); }
    void OnDestroy() { if (world == this) world = null; }

    public enum OverrideSceneType { None, BiomeCave }
    public OverrideSceneType biomeOverride;
    public GameObject loadingObject;
    public Light2D ambientLight;
    public Body body => PlayerCamera.main != null ? PlayerCamera.main.body : null;
    public readonly System.Collections.Generic.List<ChunkScript> chunks = new System.Collections.Generic.List<ChunkScript>();
    public static readonly System.Collections.Generic.List<ExplosionParams> explosions = new System.Collections.Generic.List<ExplosionParams>();
    public int GetBlock(Vector2 pos) => GetBlock(WorldToBlockPos(pos));
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void DamageBlock(Vector2 pos, float damage, bool createParticles, bool fromExplosion) { }
    public ChunkScript GetClosestChunkScript(Vector2 pos) => chunks.OrderBy(c => ((Vector2)c.transform.position - pos).sqrMagnitude).FirstOrDefault();
    public void SetLoadingTextNoLocale(string text) { if (loadingText != null) loadingText.text = text; }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateAmbientLight() { }
    public static void CreateDamageNumber(Vector2 pos, int amount) { }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void CreateExplosion(ExplosionParams param) { explosions.Add(param); }
    /// <summary>True while the local body has no chip (the HUD loses its readings).</summary>
    public bool unchipped;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetUnchipped(bool unchipped) { this.unchipped = unchipped; }
    // ---- layers: generating, the exit panel, regenerating, and the endings ----
    public GameObject savePanel;
    public bool doingRegen;
    public bool generatingWorld;
    public bool worldExists = true;
    public int saves;
    public SpriteRenderer cutsceneUnder, cutsceneOver;
    public Sprite[] cutsceneImages = new Sprite[12];
    /// <summary>Which ending coroutine ran last (for the stand-in's callers to see).</summary>
    public string lastEnding;
    private Coroutine cutsceneCoroutine;

    public bool lineOfSightEnabled
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => true;
    }

    /// <summary>Shows the chunks in the camera's view; updates the ambient light while the local body is in the world; opens the layer-finish panel when the local body reaches the exit (the bottom of the world; the top on the ascent).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Update()
    {
        UpdateChunkVisibility();
        Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (body != null) UpdateAmbientLight();
        if (savePanel == null || savePanel.activeSelf || body == null || !worldExists || generatingWorld) return;
        float y = body.transform.position.y;
        if (biomeDepth == 10 ? y > halfHeight - 5f : y < -halfHeight + 3.1f)
        {
            savePanel.SetActive(true);
            if (body != null) body.forceWalk = true;
        }
    }

    /// <summary>The panel's Continue: on to the next layer.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ContinueRun()
    {
        if (savePanel != null) savePanel.SetActive(false);
        StartCoroutine(RegenerateWorld(false));
    }

    /// <summary>Saves the run and goes back to the menu.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SaveAndExit()
    {
        saves++;
        if (savePanel != null) savePanel.SetActive(false);
    }

    /// <summary>Builds the next layer (or this one again): the old one goes, a new one is generated, and the bodies are at its start (the world's middle).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public System.Collections.IEnumerator RegenerateWorld(bool sameLayer)
    {
        doingRegen = true;
        generatingWorld = true;
        yield return null;
        if (!sameLayer) IncreaseDepthByLayer();
        yield return Clear();
        foreach (Body b in FindObjectsOfType<Body>()) b.transform.position = Vector3.zero;
        worldExists = true;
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
    public void SetGameWon() { }

    /// <summary>A run setting by name ("endless", "minigamehandshake", ...).</summary>
    public static bool GetRunSettingBool(string name) => runSettings.TryGetValue(name, out object v) && System.Convert.ToBoolean(v, System.Globalization.CultureInfo.InvariantCulture);
    public static float GetRunSettingFloat(string name) => System.Convert.ToSingle(runSettings[name], System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>Blocks along a chunk's side.</summary>
    public static int CHUNKSIZE = 32;
    public float halfWidth = 100f;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void DamageBlock(Vector2Int pos, float dmg, bool hitSound = true, bool bonusMetal = false, bool ignoreLoot = false)
    {
        if (GetBlock(pos) == 0) return;
        BlockDamage bd = GetBlockDamage(pos);
        bd.damage += dmg;
        if (bd.damage >= GetBlockInfo(GetBlock(pos)).health) SetBlock(pos, 0);
    }

    /// <summary>Chunks across and down the world.</summary>
    public int chunkWidth = 8, chunkHeight = 8;
    /// <summary>Every block of the world by block position (0 is air).</summary>
    public ushort[,] worldBlocks;
    /// <summary>Damage taken by blocks not yet broken.</summary>
    public System.Collections.Generic.Dictionary<Vector2Int, BlockDamage> blockDamage = new System.Collections.Generic.Dictionary<Vector2Int, BlockDamage>();
    public GameObject worldGrid;
    public bool doPod;
    public float earthquakeIntensity;
    public bool forceRain;
    public float lootRarityMultiplier = 1f, trapRarityMultiplier = 1f;
    public int totalTraveled;
    public bool unchippedMode;
    public LayerModifier layerModifier;


    /// <summary>The block under a world position: world (0,0) is the block (halfWidth, halfHeight).</summary>
    public Vector2Int WorldToBlockPos(Vector2 pos) => new Vector2Int(Mathf.FloorToInt(pos.x + halfWidth), Mathf.FloorToInt(pos.y + halfHeight));
    public Vector2Int BlockToChunkPos(Vector2Int block) => new Vector2Int(Mathf.FloorToInt(block.x / (float)CHUNKSIZE), Mathf.FloorToInt(block.y / (float)CHUNKSIZE));

    /// <summary>Tears the layer down before the next one (or the menu): the world stops existing.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public System.Collections.IEnumerator Clear()
    {
        worldExists = false;
        yield break;
    }

    /// <summary>Makes an empty world of the given chunks.</summary>
    public void CreateBlocks(int chunksWide, int chunksHigh)
    {
        chunkWidth = chunksWide; chunkHeight = chunksHigh;
        worldBlocks = new ushort[chunksWide * CHUNKSIZE, chunksHigh * CHUNKSIZE];
        halfWidth = chunksWide * CHUNKSIZE / 2f; halfHeight = chunksHigh * CHUNKSIZE / 2f;
    }

    public ushort GetBlock(Vector2Int pos) => worldBlocks != null && pos.x >= 0 && pos.y >= 0 && pos.x < worldBlocks.GetLength(0) && pos.y < worldBlocks.GetLength(1) ? worldBlocks[pos.x, pos.y] : (ushort)0;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetBlock(Vector2Int pos, ushort block)
    {
        if (worldBlocks == null || pos.x < 0 || pos.y < 0 || pos.x >= worldBlocks.GetLength(0) || pos.y >= worldBlocks.GetLength(1)) return;
        worldBlocks[pos.x, pos.y] = block;
        blockDamage.Remove(pos);
    }

    /// <summary>Sets the block at a world position.</summary>
    public void SetBlock(Vector2 worldPos, ushort block) => SetBlock(WorldToBlockPos(worldPos), block);

    public BlockInfo GetBlockInfo(ushort block) => new BlockInfo { id = block, health = block == 0 ? 0f : 100f };

    public BlockDamage GetBlockDamage(Vector2Int pos)
    {
        if (!blockDamage.TryGetValue(pos, out BlockDamage bd)) blockDamage[pos] = bd = new BlockDamage { pos = pos };
        return bd;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void GenerateEntityAtPos(Vector2 pos, GameObject basObj) { }
    /// <summary>Redraws every chunk's tiles (the end of a world's generation).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateWorld()
    {
        for (int x = 0; x < chunkWidth; x++)
            for (int y = 0; y < chunkHeight; y++) UpdateChunk(new Vector2Int(x, y));
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void PlaceLiquids(float perChunk, byte type, int maxFill) { }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private System.Collections.IEnumerator GeothermalLavaCool() { yield break; }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private System.Collections.IEnumerator FinishWorldGeneration() { generatingWorld = false; yield break; }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private System.Collections.IEnumerator WorldPlacePlayer() { yield break; }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void IncreaseDepthByLayer() { biomeDepth++; }

    /// <summary>Sets the blocks in a circle (the game's own digging and chunk updates).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void GenerateBlockCircle(Vector2Int center, int radius, ushort block, bool autoUpdateChunk)
    {
        for (int x = -radius; x <= radius; x++)
            for (int y = -radius; y <= radius; y++)
                if (x * x + y * y <= radius * radius) SetBlock(new Vector2Int(center.x + x, center.y + y), block);
    }

    /// <summary>The camera whose view decides which chunks are shown.</summary>
    public Camera mainCam => Camera.main;
    public TMPro.TextMeshProUGUI loadingText;
    readonly System.Collections.Generic.Dictionary<Vector2Int, UnityEngine.Tilemaps.TilemapRenderer> chunkRenderers = new System.Collections.Generic.Dictionary<Vector2Int, UnityEngine.Tilemaps.TilemapRenderer>();

    /// <summary>The tile layer of the chunk holding the block: shown while the main camera sees the chunk.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public UnityEngine.Tilemaps.TilemapRenderer GetClosestChunkRenderer(Vector2Int block)
    {
        Vector2Int chunk = BlockToChunkPos(block);
        if (!chunkRenderers.TryGetValue(chunk, out UnityEngine.Tilemaps.TilemapRenderer tiles) || tiles == null)
        {
            var layer = new GameObject("Chunk " + chunk.x + "," + chunk.y);
            layer.transform.SetParent(transform);
            chunkRenderers[chunk] = tiles = layer.AddComponent<UnityEngine.Tilemaps.TilemapRenderer>();
            tiles.enabled = InView(chunk);
        }
        return tiles;
    }

    /// <summary>Shows the tile layers of the chunks the main camera sees (its own and the eight around it), hides the rest.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateChunkVisibility()
    {
        foreach (var pair in chunkRenderers)
            if (pair.Value != null) pair.Value.enabled = InView(pair.Key);
    }

    bool InView(Vector2Int chunk)
    {
        if (mainCam == null) return false;
        Vector2Int seen = BlockToChunkPos(WorldToBlockPos(mainCam.transform.position));
        return Mathf.Abs(chunk.x - seen.x) <= 1 && Mathf.Abs(chunk.y - seen.y) <= 1;
    }

    /// <summary>The chunks whose tiles have been drawn.</summary>
    public readonly System.Collections.Generic.HashSet<Vector2Int> drawnChunks = new System.Collections.Generic.HashSet<Vector2Int>();

    /// <summary>Redraws one chunk's tiles.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateChunk(Vector2Int chunk) { drawnChunks.Add(chunk); }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public System.Collections.IEnumerator WorldGenerateTerrain() { yield break; }
}

/// <summary>What a block kind is.</summary>
public class BlockInfo
{
    public ushort id;
    public float health = 100f;
}

/// <summary>Damage a block has taken.</summary>
public class BlockDamage
{
    public Vector2Int pos;
    public float damage;
}
