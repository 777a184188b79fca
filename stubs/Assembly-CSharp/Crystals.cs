// Stand-in for the game's own classes (Assembly-CSharp): crystals, their effects and the crystal enemy.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class CrystalBehaviour : MonoBehaviour
{
    /// <summary>Every effect a crystal can roll, with its weight.</summary>
    public static List<(Func<CrystalEffect>, int)> possibleEffects = new List<(Func<CrystalEffect>, int)>
    {
    (() => new CrystalHealing(), 10), (() => new CrystalTeleport(), 10), (() => new CrystalFragile(), 10),
    (() => new CrystalUnstable(), 10), (() => new CrystalBurning(), 10), (() => new CrystalElectric(), 10),
    (() => new CrystalEMP(), 10), (() => new CrystalKinetic(), 10), (() => new CrystalMetamorphic(), 10),
    (() => new CrystalMimic(), 10), (() => new CrystalSeptic(), 10), (() => new CrystalShy(), 10),
    (() => new CrystalDripping(), 10), (() => new CrystalTemperature(), 10), (() => new CrystalGravity(), 10),
    };
    public List<CrystalEffect> effects;
    public Light2D light;
    public SpriteRenderer sprite;
    public BuildingEntity build;
    public float crystalSize = 1f;
    public Color color;

    /// <summary>The prefab's parts.</summary>
    private void Awake()
    {
        sprite = GetComponent<SpriteRenderer>();
        light = GetComponent<Light2D>();
        build = GetComponent<BuildingEntity>();
    }
    /// <summary>Rolls one to three effects.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetUpEffects()
    {
    effects = new List<CrystalEffect>();
    int count = UnityEngine.Random.Range(1, 4);
    for (int i = 0; i < count; i++)
    {
    CrystalEffect effect = possibleEffects[UnityEngine.Random.Range(0, possibleEffects.Count)].Item1();
    effect.crystal = this;
    effects.Add(effect);
    }
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetColor(Color clr)
    {
    color = clr;
    if (sprite != null) sprite.color = clr;
    if (light != null) light.color = clr;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void GenerationFinished()
    {
    if (effects == null) SetUpEffects();
    foreach (CrystalEffect effect in effects) effect.Start();
    SetColor(UnityEngine.Random.ColorHSV());
    if (light != null) { light.intensity = UnityEngine.Random.Range(0.5f, 1.5f); light.pointLightOuterRadius = crystalSize * UnityEngine.Random.Range(3f, 6f); }
    }
    /// <summary>A body or item touching the crystal sets off every effect.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnCollisionEnter2D(Collision2D collision)
    {
    if (effects == null || collision.gameObject == null) return;
    foreach (CrystalEffect effect in effects) effect.Touched(collision.gameObject);
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void BuildingHit(AttackInfo atk) { foreach (CrystalEffect effect in effects ?? new List<CrystalEffect>()) effect.Hit(atk); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnUse() { }
    public void CheckCurrentChunk(ChunkScript chunk) { }
    public void ChunkUpdate() { if (effects != null) foreach (CrystalEffect effect in effects) effect.Update(); }
}

public class CrystalEffect
{
    public CrystalBehaviour crystal;
    public float cooldown;
    public virtual void Start() { }
    public virtual void Update() { }
    public virtual void Touched(GameObject touched) { }
    public virtual void Hit(AttackInfo atk) { }
}

public class CrystalHealing : CrystalEffect
{
    public bool activated;
    /// <summary>A body touching an unused crystal is healed once; the crystal goes dark.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public override void Touched(GameObject touched)
    {
        if (activated || !Utils.GetBody(touched, out Body body)) return;
        activated = true;
        foreach (Limb limb in body.limbs ?? new Limb[0]) { if (limb == null) continue; limb.muscleHealth = 100f; limb.skinHealth = 100f; limb.bleedAmount = 0f; }
        if (crystal != null) crystal.SetColor(Color.black);
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public override void Update() { }
}

public class CrystalTeleport : CrystalEffect
{
    [MethodImpl(MethodImplOptions.NoInlining)] public override void Touched(GameObject touched)
    {
    if (!Utils.GetBody(touched, out Body body)) return;
    body.transform.position += new Vector3(UnityEngine.Random.Range(-20f, 20f), 0f, 0f);
    }
}

public class CrystalFragile : CrystalEffect
{
    public bool broken;
    [MethodImpl(MethodImplOptions.NoInlining)] public override void Touched(GameObject touched)
    {
    if (broken) return;
    broken = true;
    if (crystal != null) UnityEngine.Object.Destroy(crystal.gameObject);
    }
}

public class CrystalUnstable : CrystalEffect
{
    public bool timerStarted;
    public float timer = 3f;
    public Vector2 origPos;
    public bool exploded;
    [MethodImpl(MethodImplOptions.NoInlining)] public override void Touched(GameObject touched) { timerStarted = true; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Hit() { timerStarted = true; }
    /// <summary>Once armed, the fuse burns down and the crystal blows up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public override void Update()
    {
        if (!timerStarted || exploded || crystal == null) return;
        timer -= Time.deltaTime;
        if (timer > 0f) return;
        exploded = true;
        WorldGeneration.CreateExplosion(new ExplosionParams { position = crystal.transform.position, range = 5f });
    }
}

public class CrystalBurning : CrystalEffect
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Burn(Body body) { if (body != null) body.temperature += 5f; }
}

public class CrystalElectric : CrystalEffect
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Shock(Body body) { if (body != null) body.shock += 20f; }
}

public class CrystalEMP : CrystalEffect
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void TryEMP() { }
}

public class CrystalKinetic : CrystalEffect
{
    /// <summary>Knocks the touching body away from the crystal; the screen shakes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public override void Touched(GameObject touched)
    {
        if (crystal == null || !Utils.GetBody(touched, out Body body)) return;
        if (body.rb != null) body.rb.velocity += ((Vector2)(body.transform.position - crystal.transform.position)).normalized * 20f;
        if (PlayerCamera.main != null) PlayerCamera.main.shaker.Shake(10f);
    }
}

public class CrystalMetamorphic : CrystalEffect
{
    [MethodImpl(MethodImplOptions.NoInlining)] public override void Touched(GameObject touched) { }
}

public class CrystalMimic : CrystalEffect
{
    [MethodImpl(MethodImplOptions.NoInlining)] public override void Touched(GameObject touched) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public override void Hit(AttackInfo atk) { }
}

public class CrystalSeptic : CrystalEffect
{
    [MethodImpl(MethodImplOptions.NoInlining)] public override void Update() { }
}

public class CrystalShy : CrystalEffect
{
    [MethodImpl(MethodImplOptions.NoInlining)] public override void Touched(GameObject touched) { }
}

public class CrystalDripping : CrystalEffect
{
    [MethodImpl(MethodImplOptions.NoInlining)] public override void Update() { }
}

public class CrystalTemperature : CrystalEffect
{
    [MethodImpl(MethodImplOptions.NoInlining)] public override void Start() { }
}

public class CrystalGravity : CrystalEffect
{
    public float forceMult = 1f;
    [MethodImpl(MethodImplOptions.NoInlining)] public override void Touched(GameObject touched) { }
}

public class CrystalEnemy : MonoBehaviour
{
    private bool stuck, didAttackWarning;
    private float timeBeforeAttack = 3f;
    private Rigidbody2D rb;
    private BuildingEntity build;
    private AudioSource source;
    private LineRenderer rend;
    private SpriteRenderer sprite;
    public Body body { [MethodImpl(MethodImplOptions.NoInlining)] get => PlayerCamera.main != null ? PlayerCamera.main.body : null; }

    /// <summary>The prefab's parts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
        build = GetComponent<BuildingEntity>();
        source = GetComponent<AudioSource>();
        rend = GetComponent<LineRenderer>();
        sprite = GetComponent<SpriteRenderer>();
    }

    /// <summary>While within 8 units of its body and not stuck, the attack timer runs down; half a second past zero (the aim) it lunges.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void Update()
    {
        Body target = body;
        if (target == null || stuck) return;
        close = Vector2.Distance(transform.position, target.transform.position) < 8f;
        if (!close) return;
        timeBeforeAttack -= Time.deltaTime;
        if (timeBeforeAttack <= -0.5f) Lunge();
    }

    /// <summary>Floats toward its body at 5 units a second, pointing at it, and stops 6 units off (nothing moves by itself here, so it is put there).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void FixedUpdate()
    {
        Body target = body;
        if (target == null || stuck) return;
        Vector2 to = (Vector2)target.transform.position - (Vector2)transform.position;
        if (to.sqrMagnitude > 0f) transform.up = to;
        if (to.magnitude > 6f) transform.position = Vector2.MoveTowards(transform.position, target.transform.position, Mathf.Min(5f * Time.fixedDeltaTime, to.magnitude - 6f));
    }

    /// <summary>Shoots along where it points and lodges there: stuck.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void Lunge() { stuck = true; }
    public bool close;
}
