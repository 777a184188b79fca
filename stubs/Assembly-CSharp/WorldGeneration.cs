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

    /// <summary>True while the local body has no chip (the HUD loses its readings).</summary>
    public bool unchipped;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetUnchipped(bool unchipped) { this.unchipped = unchipped; }
}
