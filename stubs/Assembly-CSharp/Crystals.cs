// Stand-in for the game's own classes (Assembly-CSharp): crystals, their effects and the crystal enemy.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CrystalBehaviour : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetColor(Color clr) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerationFinished() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter2D(Collision2D collision) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuildingHit(AttackInfo atk) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUse() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetUpEffects() { }
}

public class CrystalEffect
{
}

public class CrystalHealing : CrystalEffect
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Touched(GameObject touched) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

public class CrystalTeleport : CrystalEffect
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Touched(GameObject touched) { }
}

public class CrystalFragile : CrystalEffect
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Touched(GameObject touched) { }
}

public class CrystalUnstable : CrystalEffect
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Touched(GameObject touched) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

public class CrystalBurning : CrystalEffect
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Burn(Body body) { }
}

public class CrystalElectric : CrystalEffect
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shock(Body body) { }
}

public class CrystalEMP : CrystalEffect
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryEMP() { }
}

public class CrystalKinetic : CrystalEffect
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Touched(GameObject touched) { }
}

public class CrystalMetamorphic : CrystalEffect
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Touched(GameObject touched) { }
}

public class CrystalMimic : CrystalEffect
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Touched(GameObject touched) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit(AttackInfo atk) { }
}

public class CrystalSeptic : CrystalEffect
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

public class CrystalShy : CrystalEffect
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Touched(GameObject touched) { }
}

public class CrystalDripping : CrystalEffect
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

public class CrystalTemperature : CrystalEffect
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
}

public class CrystalEnemy : MonoBehaviour
{
    public Body body { [MethodImpl(MethodImplOptions.NoInlining)] get => PlayerCamera.main != null ? PlayerCamera.main.body : null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Lunge() { }
}
