// Stand-in for the game's own classes (Assembly-CSharp): guards, turrets, drones and creatures.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GuardScript : MonoBehaviour
{
    public Body body { [MethodImpl(MethodImplOptions.NoInlining)] get => PlayerCamera.main != null ? PlayerCamera.main.body : null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

public class GuardSpawner : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

public class CeilingTurret : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnWillRenderObject() { }
}

public class LaserDroneScript : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireShot() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnWillRenderObject() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter2D(Collision2D collision) { }
}

public class SpiderHandler : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter2D(Collision2D collision) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayThreatMusic() { }
}

public class XalorisScript : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnWillRenderObject() { }
}

public class ElderThornbackBehaviour : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { }
}

public class TechballScript : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

public class MovementCourse : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
}
