// Stand-in for the game's own classes (Assembly-CSharp): traps and hazards of the world.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SpikeStabberScript : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stab() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckStab() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter2D(Collider2D collision) { }
}

public class BearTrap : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter2D(Collider2D other) { }
}

public class JumpPadScript : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter2D(Collision2D collision) { }
}

public class CoilScript : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shock(Limb limb) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter2D(Collision2D collision) { }
}

public class MineScript : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter2D(Collision2D collision) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

public class GunmineScript : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnWillRenderObject() { }
}

public class GroundGlass : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter2D(Collision2D collision) { }
}

public class ColdPuffScript : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Blow() { }
}

public class FanTrap : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnWillRenderObject() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BreakFan() { }
}

public class RadioactiveObject : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

public class Heater : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnWillRenderObject() { }
}

public class OilPipeScript : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

public class GeyserScript : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter2D(Collider2D collision) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

public class PistonScript : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

public class BloodSuckerScript : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter2D(Collider2D collision) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginSucc(Limb lm) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnWillRenderObject() { }
}

public class PusSackScript : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnWillRenderObject() { }
}

public class CaveTickSpawner : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter2D(Collider2D other) { }
}

public class Shaker : MonoBehaviour
{
}
