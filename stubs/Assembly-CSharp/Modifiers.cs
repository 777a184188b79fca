// Stand-in for the game's own classes (Assembly-CSharp): the run modifiers and the seasonal events.
using System.Runtime.CompilerServices;
using UnityEngine;

public class RichModifier
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize() { }
}

public class TurbulentModifier
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize() { Physics2D.gravity = new Vector2(0f, -30f); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disable() { Physics2D.gravity = new Vector2(0f, -55f); }
}

public class StableModifier
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disable() { }
}

public static class SeasonalManager
{
    public enum SeasonalEventType : byte { None, Halloween, Christmas }
    public static SeasonalEventType current;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static SeasonalEventType GetSeasonalEvent() => current;
}

public class ExplosionParams
{
    public float dismemberChance;
    public Vector2 position;
    public float range = 5f, velocity = 10f;
    public RangeF muscleDamage = new RangeF(20f, 40f), skinDamage = new RangeF(20f, 40f), bleedAmount = new RangeF(0f, 5f);
    public float skinDamageChance = 1f, boneBreakChance = 0.2f, dislocationChance = 0.2f, disfigureChance = 0.1f, bleedChance = 0.5f, shrapnelChance = 0.2f;
    public float structuralDamage = 50f;
    public string sound = "explosion";
}

public static class Constants
{
    public static ExplosionParams DefaultMineExplosionParams = new ExplosionParams();
}

/// <summary>The modifier a layer is played with (by its index in the game's list; -1 none).</summary>
public class LayerModifier
{
    public int modifierIndex = -1;
}

/// <summary>The run modifier that starts every character without a chip.</summary>
public class UnchippedModifier
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disable() { }
}
