// Stand-in for the game's own classes (Assembly-CSharp): the minigames the mod patches.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The running minigame's context: which body plays it and with which item.</summary>
public class Minigame : MonoBehaviour
{
    public static Minigame game;
    public Body body;
    public Item currentItem;
    protected virtual void Start() { }
}

public class ManualDefibMinigame : Minigame
{
    public float estimationRange;
    /// <summary>How far the estimate of the heart's rhythm may be off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEstimationRange() => 40f;
}

public class KeypadMinigame : Minigame
{
    public string code = "";
    public bool megalovaniaPlayed;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckForMegalovania() { if (code.EndsWith("0413")) megalovaniaPlayed = true; }
}

public class LockpingMinigame : Minigame
{
    public int pickLevel;
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Start() { }
}

public class DislocationMinigame : Minigame
{
    public Vector2 FinishSpot => new Vector2(375f, 54.6f);
}

/// <summary>Runs the minigames of items used on limbs.</summary>
public class MinigameBase : MonoBehaviour
{
    public static MinigameBase main;
    public MinigameGame current;
    public Item currentItem;

    void Awake() { main = this; }

    public void StartMinigame(MinigameGame game, Item item) { current = game; currentItem = item; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndMinigame() { current = null; currentItem = null; }
}

/// <summary>The logic of one minigame.</summary>
public abstract class MinigameGame { }

public class AmputationMinigame : MinigameGame
{
    public Limb limb;
    public AmputationMinigame(Limb limb) { this.limb = limb; }
}
