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

    /// <summary>Blocks along a chunk's side.</summary>
    public static int CHUNKSIZE = 32;
    public float halfWidth = 100f;
    public bool generatingWorld;
    public bool worldExists = true;

    /// <summary>The block under a world position: world (0,0) is the block (halfWidth, halfHeight).</summary>
    public Vector2Int WorldToBlockPos(Vector2 pos) => new Vector2Int(Mathf.FloorToInt(pos.x + halfWidth), Mathf.FloorToInt(pos.y + halfHeight));
    public Vector2Int BlockToChunkPos(Vector2Int block) => new Vector2Int(Mathf.FloorToInt(block.x / (float)CHUNKSIZE), Mathf.FloorToInt(block.y / (float)CHUNKSIZE));
}
