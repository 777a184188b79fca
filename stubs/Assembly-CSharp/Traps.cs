// Stand-in for the game's own classes (Assembly-CSharp): traps and hazards of the world.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class SpikeStabberScript : MonoBehaviour
{
    public bool activated;
    public float damageMult = 1f;
    public SpriteRenderer spikeRenderer;
    public Sprite hitSpikeSprite;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Stab() { activated = true; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void CheckStab() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnTriggerEnter2D(Collider2D collision) { if (!activated && Utils.GetBody(collision.gameObject, out _)) Stab(); }
}

public class BearTrap : MonoBehaviour
{
    public bool activated;
    public Sprite closeSprite;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnTriggerEnter2D(Collider2D other)
    {
    if (activated || other == null) return;
    Limb limb = other.GetComponent<Limb>();
    if (limb == null) return;
    activated = true;
    limb.muscleHealth -= 40f;
    limb.BreakBone();
    }
}

public class JumpPadScript : MonoBehaviour
{
    public float cooldown;
    public bool disabled;
    public Light2D light;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnCollisionEnter2D(Collision2D collision)
    {
    if (cooldown > 0f || disabled || collision.rigidbody == null) return;
    cooldown = 2f;
    collision.rigidbody.velocity += Vector2.up * 30f;
    }
}

public class CoilScript : MonoBehaviour
{
    public float cooldown;
    public Light2D light;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Shock(Limb limb) { if (limb == null) return; cooldown = 3f; limb.body.shock += 30f; limb.skinHealth -= 10f; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnCollisionEnter2D(Collision2D collision) { if (cooldown > 0f || collision.gameObject == null) return; Limb limb = collision.gameObject.GetComponent<Limb>(); if (limb != null) Shock(limb); }
}

public class MineScript : MonoBehaviour
{
    public bool pressed, exploded;
    public float timeSincePressed;
    public BuildingEntity build;
    public Sprite pressedSprite;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnCollisionEnter2D(Collision2D collision) { if (!exploded && Utils.GetBody(collision.gameObject, out _)) pressed = true; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Update()
    {
    if (!pressed || exploded) return;
    timeSincePressed += Time.deltaTime;
    if (timeSincePressed > 0.8f) { exploded = true; WorldGeneration.CreateExplosion(new ExplosionParams { position = transform.position }); }
    }
}

public class GunmineScript : MonoBehaviour
{
    public float cooldown;
    public bool didReload;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnWillRenderObject() { if (cooldown > 0f) cooldown -= Time.deltaTime; }
}

public class GroundGlass : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnCollisionEnter2D(Collision2D collision) { }
}

public class ColdPuffScript : MonoBehaviour
{
    public Sprite openSprite;
    public bool blown;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Blow() { blown = true; }
}

public class FanTrap : MonoBehaviour
{
    public SpriteRenderer fan1, fan2;
    public bool[] front = new bool[2];
    public AudioSource src;
    public float spinSpeed, desiredSpinSpeed = 1f, speedMult = 1f, fanProgress;
    public float SinForSpin(float prog) => Mathf.Sin(prog * Mathf.PI * 2f);
    public float DepthForSpin(float prog) => Mathf.Cos(prog * Mathf.PI * 2f);
    /// <summary>Finds its two blades (children Fan1 and Fan2).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { if (fan1 == null) fan1 = transform.Find("Fan1")?.GetComponent<SpriteRenderer>(); if (fan2 == null) fan2 = transform.Find("Fan2")?.GetComponent<SpriteRenderer>(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { spinSpeed = Mathf.MoveTowards(spinSpeed, desiredSpinSpeed, Time.deltaTime); fanProgress += spinSpeed * speedMult * Time.deltaTime; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnWillRenderObject() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void BreakFan() { desiredSpinSpeed = 0f; if (fan1 != null) fan1.gameObject.SetActive(false); }
}

public class RadioactiveObject : MonoBehaviour
{
    public float radAtZero = 1f;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }
}

public class Heater : MonoBehaviour
{
    public bool isHeater = true;
    public float desiredTemp = 40f, tempLerpStrength = 0.1f, maxDistance = 10f, lastTime;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnWillRenderObject() { }
}

public class OilPipeScript : MonoBehaviour
{
    public float coolTime = 10f, lastOilTime;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }
}

public class GeyserScript : MonoBehaviour
{
    public byte liquidType;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Start() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void TryRumble() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnTriggerEnter2D(Collider2D collision) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }
}

public class PistonScript : MonoBehaviour
{
    private bool up;
    private Rigidbody2D piston;
    private Collider2D overlap;
    private float timer;

    /// <summary>The prefab's parts: the valve that pushes up (first child) and the area over it (second child).</summary>
    private void Awake()
    {
        if (transform.childCount > 0) piston = transform.GetChild(0).GetComponent<Rigidbody2D>();
        if (transform.childCount > 1) overlap = transform.GetChild(1).GetComponent<Collider2D>();
    }

    /// <summary>
    /// Pushes its valve up when a body is over it or every 3 seconds, and retracts it after 1.5 seconds up; the valve
    /// goes 4 units out along the piston's up (nothing moves by itself here, so it is put there).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void Update()
    {
        timer += Time.deltaTime;
        bool over = false;
        if (!up && overlap != null)
        {
            var hits = new Collider2D[1];
            ContactFilter2D filter = default;
            filter.SetLayerMask(LayerMask.GetMask("Body"));
            over = overlap.OverlapCollider(filter, hits) > 0;
        }
        if (up ? timer >= 1.5f : over || timer >= 3f) { up = !up; timer = 0f; }
        if (piston != null)
            piston.transform.localPosition = Vector2.MoveTowards(piston.transform.localPosition, Vector2.up * (up ? 4f : 0f), (up ? 60f : 18f) * Time.deltaTime);
    }
}

public class BloodSuckerScript : MonoBehaviour
{
    public int segments = 10;
    public float waveSpeed = 1f, waveFrequency = 1f, pulseStrength = 0.2f;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnTriggerEnter2D(Collider2D collision) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void BeginSucc(Limb lm) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnWillRenderObject() { }
}

public class PusSackScript : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnWillRenderObject() { }
}

public class CaveTickSpawner : MonoBehaviour
{
    public bool started;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnTriggerEnter2D(Collider2D other) { started = true; }
}

public class Shaker : MonoBehaviour
{
    public Vector2 pos, velocity;
    public int shakes;
    public void Shake(float amount) { shakes++; velocity += UnityEngine.Random.insideUnitCircle * amount; }
}
