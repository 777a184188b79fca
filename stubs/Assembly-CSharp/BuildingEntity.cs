// Stand-in for the game's own classes (Assembly-CSharp): BuildingEntity.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
// Stand-in for the game's own classes (Assembly-CSharp): a building, a block-sized thing placed in the world.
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
}
