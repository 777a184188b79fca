// Stand-in for the game's own classes (Assembly-CSharp): guards, turrets, drones and creatures.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class GuardScript : MonoBehaviour
{
    public Body body { [MethodImpl(MethodImplOptions.NoInlining)] get => PlayerCamera.main != null ? PlayerCamera.main.body : null; }
    public SpriteRenderer armSprite, myBody, laserDot;
    public Sprite armsNormal, armsStun, bodyStaySprite;
    public Sprite[] bodyMoveSprites = new Sprite[0];
    public Transform arms, head, barrel;
    public LineRenderer laserLine;
    public bool doingMelee;

    /// <summary>Walks along the ground toward its body at 4 units a second, facing it, and stops 2 units short.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void Update()
    {
        Body target = body;
        if (target == null) return;
        float dx = target.transform.position.x - transform.position.x;
        transform.localScale = new Vector3(dx < 0f ? -1f : 1f, 1f, 1f);
        if (Mathf.Abs(dx) > 2f) transform.position += Vector3.right * Mathf.Sign(dx) * Mathf.Min(4f * Time.deltaTime, Mathf.Abs(dx) - 2f);
    }
}

public class CeilingTurret : MonoBehaviour
{
    public bool alwaysSee;
    public Light2D openLight;
    public Behaviour lights;
    public Transform upperGun, lowerGun;
    public AnimationCurve barrelAnimCurve;
    public AudioSource source;
    private float timeSinceShot, timeSawMovement, desiredAngle, gunVelocity, gunAngle;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnWillRenderObject() { }

    /// <summary>The prefab's parts: the turning upper gun, the recoiling barrel below it, the motor's sound.</summary>
    private void Awake()
    {
        upperGun = transform.Find("UpperGun");
        lowerGun = upperGun != null ? upperGun.Find("LowerGun") : null;
        source = GetComponent<AudioSource>();
        barrelAnimCurve = new AnimationCurve(new Keyframe(0f, -0.3f), new Keyframe(0.3f, 0f));
    }
}

public class LaserDroneScript : MonoBehaviour
{
    public bool hidden, open;
    public float openAmount, heat;
    public Transform barrel;
    public SpriteRenderer render;
    public Sprite openSprite;
    private bool overheat;
    public void AddHeat(float amount) { heat += amount; }

    /// <summary>The prefab's parts.</summary>
    private void Awake()
    {
        barrel = transform.Find("Barrel");
        render = GetComponent<SpriteRenderer>();
    }
    public void Open() { open = true; hidden = false; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void FixedUpdate() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void FireShot() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnWillRenderObject() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnCollisionEnter2D(Collision2D collision) { }
}

public class SpiderHandler : MonoBehaviour
{
    public Vector2 target;
    public float biteCooldown;
    public bool doDeathExplode;
    public float maxHealth = 250f, seeDistance = 20f, stunTime;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnCollisionEnter2D(Collision2D collision) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayThreatMusic() { }
}

public class XalorisScript : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnWillRenderObject() { }
}

public class ElderThornbackBehaviour : MonoBehaviour
{
    public static float maxDistance = 30f;
    public BuildingEntity build;
    public int stage;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnDestroy() { }
}

public class TechballScript : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }
}

public class MovementCourse : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
}

/// <summary>Turns its object toward a target while enabled.</summary>
public class LookTarget : MonoBehaviour
{
}
