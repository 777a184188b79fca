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

    public virtual bool CanExit() => true;
    /// <summary>The minigame shown in the panel (on the panel's own Minigame), or null.</summary>
    public Minigame currentMinigame;
    /// <summary>The frame the hand let go of the mouse button.</summary>
    public bool handStoppedClicking;

    /// <summary>One physics step of the minigame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PhysicsUpdate(float deltaTime) { }
}

public class ManualDefibMinigame : Minigame
{
    public bool onTorso;
    public Limb limb;
    public ECG ecg = new ECG();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (ecg.followBody && limb != null && limb.body != null) ecg.writeHeight = limb.body.GetECGHeight(Time.time);
    }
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

public class HandCrankMinigame : Minigame
{
}

/// <summary>The heart trace drawn in the defibrillator minigames.</summary>
public class ECG
{
    public bool followBody = true;
    public float writeHeight;
    public float timeToUpdate;
}

/// <summary>The minigame panel: runs one minigame at a time for the local body.</summary>
public class MinigameBase : Minigame
{
    public static MinigameBase main;

    void Awake() { main = this; game = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartMinigame(Minigame minigame)
    {
        currentMinigame = minigame;
        if (minigame != null && minigame.body == null) minigame.body = body;
    }

    /// <summary>Starts a minigame played with an item (e.g. the saw of an amputation).</summary>
    public void StartMinigame(Minigame minigame, Item item)
    {
        StartMinigame(minigame);
        if (minigame != null) minigame.currentItem = item;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndMinigame() { currentMinigame = null; }

    /// <summary>Each frame the panel notes whether the hand let go of the mouse button, then runs the repair minigame's frame.</summary>
    void Update()
    {
        handStoppedClicking = Input.GetMouseButtonUp(0);
        (currentMinigame as ProsthesisRepairMinigame)?.Update();
    }

    /// <summary>The running minigame's physics step.</summary>
    void FixedUpdate()
    {
        if (currentMinigame != null) currentMinigame.PhysicsUpdate(Time.fixedDeltaTime);
    }
}

/// <summary>The automatic defibrillator on a patient's limb.</summary>
public class AEDMinigame : Minigame
{
    public Limb limb;
}

/// <summary>Chest compressions on a patient: each physics step pushes the patient's blood.</summary>
public class CPRHandler : MonoBehaviour
{
    public Body pacient;
    public void MG_PhysicsUpdate(float deltaTime)
    {
        if (pacient == null) return;
        pacient.bloodPressure = Mathf.Min(100f, pacient.bloodPressure + deltaTime * 10f);
    }
}

/// <summary>Cutting the cargo out of the abdomen: stage 1 opens it, the cargo comes out after.</summary>
public class CargoMinigame : Minigame
{
    public Limb limb;
    public int stage;
    public CargoMinigame(Limb limb) { this.limb = limb; body = limb != null ? limb.body : null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { }
}

/// <summary>Patching a prosthesis' holes with a repair kit: each patch mends muscle or bone.</summary>
public class ProsthesisRepairMinigame : Minigame
{
    Limb limb;
    public int holeCount;
    public ProsthesisRepairMinigame(Limb limb, int holeCount) { this.limb = limb; this.holeCount = holeCount; body = limb != null ? limb.body : null; }
    /// <summary>Patches put in so far (the kit holds holeCount).</summary>
    public int patched;

    /// <summary>
    /// The frame the hand lets go over a hole, a patch goes in: it mends a share (100 / the prosthesis' holes) of the torn
    /// muscle, or else of the broken bone's heal time, and wears the kit by one of its patches.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void Update()
    {
        if (!game.handStoppedClicking || patched >= holeCount || limb == null || limb.prostheticInfo.maxHoles < 1) return;
        patched++;
        float share = 100f / limb.prostheticInfo.maxHoles;
        if (limb.muscleHealth < 100f) limb.muscleHealth = Mathf.Min(100f, limb.muscleHealth + share);
        else if (limb.broken && (limb.boneHealTimer -= share) < 5f) limb.MendBone();
        if (game.currentItem != null) game.currentItem.condition = Mathf.Max(0f, game.currentItem.condition - 1f / holeCount);
    }
}

/// <summary>Cutting a limb off.</summary>
public class AmputationMinigame : Minigame
{
    public Limb limb;
    public AmputationMinigame(Limb limb) { this.limb = limb; body = limb != null ? limb.body : null; }
    /// <summary>How far the saw is through the limb (1: through).</summary>
    public float progress;

    /// <summary>A stroke of the saw: once it is through, the limb comes off and the panel closes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Saw(float amount)
    {
        progress += amount;
        if (progress < 1f) return;
        limb.Dismember();
        MinigameBase.main.EndMinigame();
    }
}
