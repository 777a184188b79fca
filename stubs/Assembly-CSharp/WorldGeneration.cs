// Stand-in for the game's own classes (Assembly-CSharp): the world generator of a run (one per game scene).
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;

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

    public enum OverrideSceneType { None, BiomeCave }
    public OverrideSceneType biomeOverride;
    public GameObject loadingObject;
    public string loadingText;
    public Light2D ambientLight;
    public Body body => PlayerCamera.main != null ? PlayerCamera.main.body : null;
    /// <summary>Solid blocks by block position; a missing entry is air (0).</summary>
    public readonly System.Collections.Generic.Dictionary<Vector2Int, int> blocks = new System.Collections.Generic.Dictionary<Vector2Int, int>();
    public readonly System.Collections.Generic.List<ChunkScript> chunks = new System.Collections.Generic.List<ChunkScript>();
    public static readonly System.Collections.Generic.List<ExplosionParams> explosions = new System.Collections.Generic.List<ExplosionParams>();
    public int GetBlock(Vector2 pos) => blocks.TryGetValue(WorldToBlockPos(pos), out int b) ? b : 0;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void DamageBlock(Vector2 pos, float damage, bool createParticles, bool fromExplosion) { }
    public ChunkScript GetClosestChunkScript(Vector2 pos) => chunks.OrderBy(c => ((Vector2)c.transform.position - pos).sqrMagnitude).FirstOrDefault();
    public void SetLoadingTextNoLocale(string text) { loadingText = text; }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateAmbientLight() { }
    public static void CreateDamageNumber(Vector2 pos, int amount) { }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void CreateExplosion(ExplosionParams param) { explosions.Add(param); }
    /// <summary>Blocks along a chunk's side.</summary>
    public static int CHUNKSIZE = 32;
    public float halfWidth = 100f;
    public bool generatingWorld;
    public bool worldExists = true;

    /// <summary>The block under a world position: world (0,0) is the block (halfWidth, halfHeight).</summary>
    public Vector2Int WorldToBlockPos(Vector2 pos) => new Vector2Int(Mathf.FloorToInt(pos.x + halfWidth), Mathf.FloorToInt(pos.y + halfHeight));
    public Vector2Int BlockToChunkPos(Vector2Int block) => new Vector2Int(Mathf.FloorToInt(block.x / (float)CHUNKSIZE), Mathf.FloorToInt(block.y / (float)CHUNKSIZE));
}
