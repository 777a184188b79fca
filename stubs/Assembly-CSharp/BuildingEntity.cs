// Stand-in for the game's own classes (Assembly-CSharp): a building (a placed object with health) and the
// traps, machines and creatures that sit on one.
using System.Runtime.CompilerServices;
using UnityEngine;

public class BuildingEntity : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter2D(Collision2D collision) { }
    public string fullName = "";
    public bool ignoreBodyOptimize, skipDescriptionSet;
    public float GetHealth() => health;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealth(float value, bool createParticles) { health = value; }
    public static void CreateBreakParticle(Component part) { }
    public string id = "";
    public string description = "";
    public float health = 100f;
    public bool animal;
    /// <summary>Set while a swing already hit this building, so one swing hits it once.</summary>
    public bool cantHit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { CheckDamage(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void CheckDamage()
    {
        if (health <= 0f) Destroy(gameObject);
    }

    /// <summary>Puts the building behind the world: it no longer collides.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Backgroundify() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckSeating() { }

    /// <summary>What a destroyed building may drop (each by chance), always drops, and how many rolls are sure to drop.</summary>
    public ItemDrop[] itemsDropOnDestroy, alwaysDrop;
    public int guaranteedDropAmount;
}

public class GrabberPlant : MonoBehaviour
{
    /// <summary>The tip that reaches for bodies.</summary>
    public Transform tip;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}
public class SoundCannon : MonoBehaviour { }
public class DamagingCrate : MonoBehaviour
{
    public int type;
}
public class DrillPod : MonoBehaviour
{
    public bool working, broken;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUse(Body user) { if (broken) { broken = false; working = true; } }
}

/// <summary>An item a building drops, with its chance.</summary>
[System.Serializable]
public class ItemDrop
{
    public string id = "";
    public float chance = 1f;
}
