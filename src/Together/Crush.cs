/*
 * Turns moving props and held objects into damaging projectiles and applies the hits when they
 * collide. Loose keeps a list of loaned objects and gives each one a DamagingCrate. Arm also gives
 * it a MissileTouch. Tick drops an entry once its body has been still or slow for 0.2 seconds, and
 * restores what was saved for it. Harmony postfixes on OnCollisionEnter2D of BuildingEntity, Limb,
 * SpiderHandler and Body send contacts to two places. Impact damages buildings and creature limbs
 * according to speed. PlayerCrush damages a body that is struck by a missile, or that touches the
 * one body it tracks as thrown. A LateUpdate postfix on Con draws the beam from the host to the
 * held object whenever the server is holding something.
 */
using System.Collections.Generic;
using CasualtiesTogetherUtils;
using HarmonyLib;
using UnityEngine;

namespace Together;

// <summary>still loose props, castable.</summary>
internal static class Loose
{
    /// <summary>
    /// Type value written into a DamagingCrate that Loose added itself; a crate the object already
    /// carried keeps its own type.
    /// </summary>
    private const int FallingCrateType = 1;

    /// <summary>
    /// One tracked object. The layer, building, optimize and bodyAdded fields save what Lend's
    /// caller changed, so Tick can put it back. added marks a loan made by Lend, rest counts
    /// seconds of stillness, and crateOwned records that the crate was added here and must be
    /// removed here.
    /// </summary>
    private class Loan
    {
        public GameObject go;
        public Rigidbody2D rb;
        public int layer;
        public bool added;
        public bool bodyAdded;
        public BuildingEntity building;
        public bool optimize;
        public bool missile;
        public float rest;
        public bool crateOwned;
    }

    /// <summary>
    /// Searched linearly by GameObject. Lend and Arm both reuse the entry Find returns, so neither
    /// adds a second loan for the same object.
    /// </summary>
    private static readonly List<Loan> loans = new List<Loan>();

    /// <summary>
    /// Registers go as a missile and saves the state its caller changed, so Tick can undo it once
    /// the object settles. A repeat call on the same object overwrites the saved values and resets
    /// the stillness timer.
    /// </summary>
    internal static void Lend(GameObject go, Rigidbody2D rb, int layer, BuildingEntity building, bool optimize, bool bodyAdded)
    {
        Loan loan = Find(go);
        if (loan == null)
        {
            loan = new Loan();
            loans.Add(loan);
        }
        loan.go = go;
        loan.rb = rb;
        loan.layer = layer;
        loan.added = true;
        loan.bodyAdded = bodyAdded;
        loan.building = building;
        loan.optimize = optimize;
        loan.missile = true;
        loan.rest = 0f;
        EnsureFallingCrate(loan);
    }

    /// <summary>
    /// Marks go as a missile without saving any restore state. A new loan records the current layer
    /// but leaves added false, so Tick only removes the crate it added. Lend data already stored
    /// for the object is kept. Unlike Lend, this also attaches a MissileTouch.
    /// </summary>
    internal static void Arm(GameObject go, Rigidbody2D rb)
    {
        Loan loan = Find(go);
        if (loan == null)
        {
            loan = new Loan();
            loan.layer = go.layer;
            loans.Add(loan);
        }
        loan.go = go;
        loan.rb = rb;
        loan.missile = true;
        loan.rest = 0f;
        EnsureFallingCrate(loan);
        Listen(go);
    }

    /// <summary>
    /// Adds a DamagingCrate when none is present and takes ownership of it. Tick calls this on
    /// every pass while the object is held or a missile, so a missing crate is added again.
    /// </summary>
    private static void EnsureFallingCrate(Loan loan)
    {
        if (loan == null || loan.go == null)
        {
            return;
        }
        DamagingCrate crate = loan.go.GetComponent<DamagingCrate>();
        if (crate == null)
        {
            crate = loan.go.AddComponent<DamagingCrate>();
            crate.type = FallingCrateType;
            loan.crateOwned = true;
            return;
        }
        if (loan.crateOwned)
        {
            crate.type = FallingCrateType;
        }
    }

    /// <summary>
    /// The early return on an existing MissileTouch keeps repeated calls from stacking components.
    /// </summary>
    internal static void Listen(GameObject go)
    {
        if (go == null || go.GetComponent<MissileTouch>() != null)
        {
            return;
        }
        go.AddComponent<MissileTouch>();
    }

    /// <summary>
    /// True for the server's held object, or for anything on the same transform chain as a loaned
    /// missile. Anything under a SpiderHandler is rejected first, so creatures never count as
    /// missiles, even while held.
    /// </summary>
    internal static bool IsMissile(GameObject go)
    {
        if (go == null)
        {
            return false;
        }
        if (go.GetComponentInParent<SpiderHandler>() != null)
        {
            return false;
        }
        if (Impact.Live() && Impact.IsHeld(go))
        {
            return true;
        }
        for (int i = 0; i < loans.Count; i++)
        {
            Loan loan = loans[i];
            if (!loan.missile || loan.go == null)
            {
                continue;
            }
            // Matching in both directions lets a contact on a child collider, or on the loaned
            // object's parent, count as the missile.
            Transform a = go.transform;
            Transform b = loan.go.transform;
            if (a == b || a.IsChildOf(b) || b.IsChildOf(a))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Ages each loan and ends it once the object has stayed still or slow for 0.2 seconds in a
    /// row. The owned crate is destroyed, and for Lend loans the saved state is restored. The loop
    /// runs backwards so RemoveAt does not skip entries.
    /// </summary>
    internal static void Tick()
    {
        // Falls back to 0.02 seconds when fixedDeltaTime is zero or near zero, so rest still
        // grows.
        float dt = Time.fixedDeltaTime > 0.0001f ? Time.fixedDeltaTime : 0.02f;
        for (int i = loans.Count - 1; i >= 0; i--)
        {
            Loan loan = loans[i];
            // Destroyed Unity objects compare equal to null, so their loans are dropped without
            // restoring anything.
            if (loan.go == null)
            {
                loans.RemoveAt(i);
                continue;
            }
            // While held, the timer is pinned at zero, so a held object that sits motionless is
            // never released.
            if (Impact.IsHeld(loan.go))
            {
                loan.rest = 0f;
                EnsureFallingCrate(loan);
                continue;
            }
            if (loan.missile)
            {
                EnsureFallingCrate(loan);
            }
            // A missing rigidbody counts as still. Example: a velocity of 0.3 with an angular
            // velocity of 10 is slow, so rest grows by dt each tick; at 0.02 per tick it reaches
            // 0.2 after about ten ticks. Any faster tick sends rest back to 0.
            bool still = loan.rb == null || loan.rb.IsSleeping();
            bool slow = loan.rb != null && loan.rb.velocity.magnitude < 0.45f && Mathf.Abs(loan.rb.angularVelocity) < 15f;
            if (still || slow)
            {
                loan.rest += dt;
            }
            else
            {
                loan.rest = 0f;
            }
            if (loan.rest < 0.2f)
            {
                continue;
            }
            // Only a crate this class added is removed; one the object came with stays.
            if (loan.crateOwned)
            {
                DamagingCrate crate = loan.go.GetComponent<DamagingCrate>();
                if (crate != null)
                {
                    UnityEngine.Object.Destroy(crate);
                }
                loan.crateOwned = false;
            }
            // Layer and body-optimize flag are restored only for loans made by Lend, and the
            // rigidbody destroyed only if Lend's caller added it. A loan created only by Arm is
            // dropped without touching them.
            if (loan.added)
            {
                loan.go.layer = loan.layer;
                if (loan.building != null)
                {
                    loan.building.ignoreBodyOptimize = loan.optimize;
                }
                if (loan.rb != null && loan.bodyAdded)
                {
                    UnityEngine.Object.Destroy(loan.rb);
                }
            }
            loans.RemoveAt(i);
        }
    }

    private static Loan Find(GameObject go)
    {
        for (int i = 0; i < loans.Count; i++)
        {
            if (loans[i].go == go)
            {
                return loans[i];
            }
        }
        return null;
    }
}

// <summary>thrown creatures.</summary>
internal static class CreatureHold
{
    /// <summary>
    /// A release below this speed is not a throw. Between this and FullStunSpeed the stun scales
    /// linearly, and above FullStunSpeed it stays at the maximum.
    /// </summary>
    private const float TossSpeed = 10f;

    private const float FullStunSpeed = 30f;

    /// <summary>
    /// The creature currently carried. Sync releases the previous one before replacing it.
    /// </summary>
    private static SpiderHandler held;

    /// <summary>
    /// Only the most recent thrown creature is tracked, so a new throw replaces the old one and its
    /// window.
    /// </summary>
    private static SpiderHandler flung;

    /// <summary>
    /// Time.time at which the flung creature stops counting as thrown; it equals the release time
    /// plus the stun given.
    /// </summary>
    private static float flungUntil;

    internal static SpiderHandler Held
    {
        get
        {
            return held;
        }
    }

    /// <summary>
    /// Passing the same creature again does nothing. Any change, including to null, runs Release on
    /// the old creature so its release speed is judged.
    /// </summary>
    internal static void Sync(SpiderHandler spider)
    {
        if (held == spider)
        {
            return;
        }
        Release();
        held = spider;
    }

    /// <summary>
    /// Stun comes from the release speed: t = (speed − 10) / 20, clamped to 1, then stun =
    /// lerp(0.35, 1, t). Example: speed 20 gives t = 0.5 and a stun of 0.675 seconds. Speed 8 gives
    /// no stun and no flung window. A stunTime that is already longer is kept.
    /// </summary>
    internal static void Release()
    {
        if (held == null)
        {
            return;
        }
        Rigidbody2D rb = held.GetComponent<Rigidbody2D>();
        // With no rigidbody the speed is 0, which is below TossSpeed, so the creature is simply
        // dropped.
        float speed = rb != null ? rb.velocity.magnitude : 0f;
        if (speed >= TossSpeed)
        {
            float t = (speed - TossSpeed) / (FullStunSpeed - TossSpeed);
            if (t > 1f)
            {
                t = 1f;
            }
            float stun = Mathf.Lerp(0.35f, 1f, t);
            if (held.stunTime < stun)
            {
                held.stunTime = stun;
            }
            flung = held;
            flungUntil = Time.time + stun;
        }
        held = null;
    }

    /// <summary>
    /// True only until flungUntil, and only for the flung creature's own transform, a child of it
    /// or a parent of it.
    /// </summary>
    internal static bool IsFlung(GameObject go)
    {
        if (flung == null || go == null || Time.time > flungUntil)
        {
            return false;
        }
        Transform a = go.transform;
        Transform s = flung.transform;
        return a == s || a.IsChildOf(s) || s.IsChildOf(a);
    }
}

// <summary>thrown or dropped creatures crash + hurt whatever they hit.</summary>
internal static class Impact
{
    /// <summary>
    /// A hit below Slow does nothing. Damage rises from 10 at Slow to 100 at Fast; InverseLerp
    /// clamps, so any speed above Fast still gives 100.
    /// </summary>
    private const float Slow = 6f;

    private const float Fast = 26f;

    /// <summary>
    /// Only the most recently damaged key is remembered; a hit on a different target starts a new
    /// window.
    /// </summary>
    private static int lastId;

    private static float nextTime;

    /// <summary>
    /// True only while the telekinesis flag is on, this instance is the networked server, and an
    /// object is held.
    /// </summary>
    internal static bool Live()
    {
        return Con._DEV_TELEKINESIS && Multiplayer.IsNetworkActiveAndIsServer() && Con._DEV_TELEKINESIS_OBJECT != null;
    }

    /// <summary>
    /// Matches the held object, its children or its parents. It does not check Live, so callers
    /// that need server-only behaviour test Live themselves.
    /// </summary>
    internal static bool IsHeld(GameObject go)
    {
        GameObject held = Con._DEV_TELEKINESIS_OBJECT;
        if (held == null || go == null)
        {
            return false;
        }
        Transform a = go.transform;
        Transform h = held.transform;
        return a == h || a.IsChildOf(h) || h.IsChildOf(a);
    }

    /// <summary>
    /// Damages the building or limb that go belongs to. Nothing happens below Slow. Above it, a hit
    /// needs a live hold, a flung creature, or a scale above 1; the missile-on-creature callers
    /// pass 2. Example: speed 16 with scale 2 gives t = 0.5, Amount = 55, damage 110.
    /// </summary>
    internal static void Hurt(GameObject go, float speed, float scale)
    {
        if (go == null || speed < Slow)
        {
            return;
        }
        if (!Live() && !CreatureHold.IsFlung(go) && scale <= 1f)
        {
            return;
        }
        float damage = Amount(speed) * scale;
        // A BuildingEntity on the object or a parent takes precedence over any Limb, and the full
        // damage comes off its health.
        BuildingEntity build = go.GetComponent<BuildingEntity>();
        if (build == null)
        {
            build = go.GetComponentInParent<BuildingEntity>();
        }
        if (build != null)
        {
            Spend(build, delegate
            {
                build.health -= damage;
            });
            return;
        }
        Limb limb = go.GetComponent<Limb>();
        if (limb == null)
        {
            limb = go.GetComponentInParent<Limb>();
        }
        if (limb == null)
        {
            return;
        }
        // Limb hits are throttled per Body when the limb has one. When several limbs of one
        // creature are struck at once, only the first is damaged within the 0.25 s window.
        UnityEngine.Object key = limb.body != null ? (UnityEngine.Object)limb.body : limb;
        Spend(key, delegate
        {
            float muscle = limb.muscleHealth - damage;
            // Muscle health is floored at 0 and does not go negative.
            limb.muscleHealth = muscle > 0f ? muscle : 0f;
        });
    }

    internal static void Hurt(GameObject go, float speed)
    {
        Hurt(go, speed, 1f);
    }

    private static float Amount(float speed)
    {
        float t = Mathf.InverseLerp(Slow, Fast, speed);
        return Mathf.Lerp(10f, 100f, t);
    }

    /// <summary>
    /// Runs apply unless this key was also the last one hit and less than 0.25 seconds have passed.
    /// Each run starts a fresh window.
    /// </summary>
    private static void Spend(UnityEngine.Object key, System.Action apply)
    {
        int id = key.GetInstanceID();
        if (id == lastId && Time.time < nextTime)
        {
            return;
        }
        lastId = id;
        nextTime = Time.time + 0.25f;
        apply();
    }
}

/// <summary>
/// After a building collides, first check whether it is a missile or the held object. If so, record
/// a possible crush of a body, and give double-scaled damage to any creature it struck. Then, if
/// the building itself is flung or held, it takes damage from the impact speed.
/// </summary>
[HarmonyPatch(typeof(BuildingEntity), "OnCollisionEnter2D")]
internal static class BuildingImpactPatch
{
    private static void Postfix(BuildingEntity __instance, Collision2D collision)
    {
        if (__instance == null)
        {
            return;
        }
        GameObject other = collision.collider != null ? collision.collider.gameObject : null;
        float speed = collision.relativeVelocity.magnitude;
        if (other != null && (Loose.IsMissile(__instance.gameObject) || (Impact.Live() && Impact.IsHeld(__instance.gameObject))))
        {
            PlayerCrush.NoteContact(collision, __instance.gameObject);
            SpiderHandler creature = other.GetComponent<SpiderHandler>();
            if (creature == null)
            {
                creature = other.GetComponentInParent<SpiderHandler>();
            }
            if (creature != null)
            {
                Impact.Hurt(creature.gameObject, speed, 2f);
            }
        }
        // A building that is only a loaned missile does not damage itself here; only a flung or
        // held one does.
        if (!CreatureHold.IsFlung(__instance.gameObject) && !(Impact.Live() && Impact.IsHeld(__instance.gameObject)))
        {
            return;
        }
        Impact.Hurt(__instance.gameObject, speed);
    }
}

/// <summary>
/// Every limb contact is checked for a thrown-body crush and a missile hit before the server check.
/// Damage from held objects applies only while Live.
/// </summary>
[HarmonyPatch(typeof(Limb), "OnCollisionEnter2D")]
internal static class LimbImpactPatch
{
    private static void Postfix(Limb __instance, Collision2D col)
    {
        if (__instance == null)
        {
            return;
        }
        PlayerCrush.NoteLimb(__instance, col);
        PlayerCrush.NoteSprite(__instance, col);
        if (!Impact.Live())
        {
            return;
        }
        float speed = col.relativeVelocity.magnitude;
        GameObject other = col.collider != null ? col.collider.gameObject : null;
        // Damages the held object that struck this limb, and this limb too when its own body is
        // the one being held.
        if (other != null && Impact.IsHeld(other))
        {
            Impact.Hurt(other, speed);
        }
        if (__instance.body != null && Impact.IsHeld(__instance.body.gameObject))
        {
            Impact.Hurt(__instance.gameObject, speed);
        }
    }
}

/// <summary>
/// A missile striking a creature deals double-scaled damage and stops there. Otherwise the creature
/// is hurt only when it is the flung or held one.
/// </summary>
[HarmonyPatch(typeof(SpiderHandler), "OnCollisionEnter2D")]
internal static class SpiderImpactPatch
{
    private static void Postfix(SpiderHandler __instance, Collision2D collision)
    {
        if (__instance == null)
        {
            return;
        }
        GameObject spider = __instance.gameObject;
        float speed = collision.relativeVelocity.magnitude;
        GameObject other = collision.collider != null ? collision.collider.gameObject : null;
        if (other != null && Loose.IsMissile(other))
        {
            Impact.Hurt(spider, speed, 2f);
            return;
        }
        if (!CreatureHold.IsFlung(spider) && !(Impact.Live() && Impact.IsHeld(spider)))
        {
            return;
        }
        Impact.Hurt(spider, speed);
    }
}

/// <summary>
/// Body contacts feed both the thrown-body check and the missile check, with no limb given, so a
/// limb is resolved later from the collision.
/// </summary>
[HarmonyPatch(typeof(Body), "OnCollisionEnter2D")]
internal static class BodyCrushPatch
{
    private static void Postfix(Body __instance, Collision2D collision)
    {
        PlayerCrush.NoteBody(__instance, collision);
        PlayerCrush.NoteSpriteBody(__instance, collision);
    }
}

/// <summary>
/// Damages bodies in two ways. Any missile hitting a body at PropHitSpeed or faster crushes it. The
/// one body tracked in live also crushes what it touches above HitSpeed, and what touches it. Crush
/// throttles per victim, and Shove trades momentum only after a crush succeeds.
/// </summary>
internal static class PlayerCrush
{
    /// <summary>
    /// Speed limits in world units per second: body-on-body contact with the thrown body must
    /// exceed HitSpeed, missile hits need PropHitSpeed, and RestSpeed ends a throw early.
    /// FlightTime caps how long a throw lasts.
    /// </summary>
    private const float HitSpeed = 6f;

    internal const float PropHitSpeed = 2.5f;

    private const float RestSpeed = 4f;

    private const float FlightTime = 2.5f;

    /// <summary>
    /// The body being thrown; until holds the Time.time after which it is no longer treated as
    /// thrown.
    /// </summary>
    private static Body live;

    private static float until;

    private static int lastId;

    private static float nextTime;

    /// <summary>
    /// With a victim, a different body that was tracked before goes back to ignoring every other
    /// body. The new one is made to collide with them, with continuous detection, and the timer
    /// restarts. With null, the tracked body stays live until the timer expires or it rests. While
    /// still live, its collision pairs are reapplied against the bodies that exist now.
    /// </summary>
    internal static void Sync(Body victim)
    {
        if (victim != null)
        {
            if (live != null && live != victim)
            {
                Collide(live, true);
            }
            live = victim;
            until = Time.time + FlightTime;
            Collide(live, false);
            return;
        }
        if (live == null)
        {
            return;
        }
        if (Time.time > until || Rested(live))
        {
            Collide(live, true);
            live = null;
            return;
        }
        Collide(live, false);
    }

    internal static void NoteLimb(Limb limb, Collision2D col)
    {
        if (limb == null || limb.body == null)
        {
            return;
        }
        Note(limb.body, col, limb);
    }

    internal static void NoteBody(Body body, Collision2D col)
    {
        Note(body, col, null);
    }

    /// <summary>
    /// Both note paths run for each limb contact: Note for the thrown body, and NoteSprite for a
    /// missile touching this body.
    /// </summary>
    internal static void NoteSprite(Limb limb, Collision2D col)
    {
        if (limb == null || limb.body == null)
        {
            return;
        }
        NoteSprite(limb.body, col, limb);
    }

    internal static void NoteSpriteBody(Body body, Collision2D col)
    {
        NoteSprite(body, col, null);
    }

    /// <summary>
    /// Takes the missile from whichever side of the collision lies outside this body, then hands it
    /// to NoteContact with the owner as the victim.
    /// </summary>
    private static void NoteSprite(Body owner, Collision2D col, Limb ownerLimb)
    {
        if (owner == null || col == null)
        {
            return;
        }
        GameObject missile = MissileOf(col, owner.transform);
        if (missile == null)
        {
            return;
        }
        NoteContact(col, missile, owner, ownerLimb);
    }

    /// <summary>
    /// Used when the missile's own collider reports the hit, so the victim has to be searched for
    /// from the collision.
    /// </summary>
    internal static void NoteContact(Collision2D col, GameObject missile)
    {
        if (col == null || missile == null)
        {
            return;
        }
        Body victim = ForeignBody(col, missile.transform);
        Limb limb = victim != null ? LimbOf(null, victim, col) : null;
        NoteContact(col, missile, victim, limb);
    }

    /// <summary>
    /// Speed comes from the missile's rigidbody. Without one it is 0, which is below PropHitSpeed,
    /// so nothing is crushed.
    /// </summary>
    internal static void NoteTrigger(GameObject missile, Collider2D other)
    {
        Rigidbody2D rb = RigidOf(missile);
        float speed = rb != null ? rb.velocity.magnitude : 0f;
        NoteTrigger(missile, other, speed);
    }

    /// <summary>
    /// Trigger contacts have no relative velocity, so the caller's speed is used. The limb comes
    /// from the trigger collider, or is the victim's limb closest to its bounds centre.
    /// </summary>
    internal static void NoteTrigger(GameObject missile, Collider2D other, float speed)
    {
        if (missile == null || other == null || !Loose.IsMissile(missile))
        {
            return;
        }
        Body victim = BodyOf(other);
        if (!Foreign(victim, missile.transform))
        {
            return;
        }
        if (speed < PropHitSpeed)
        {
            return;
        }
        Limb limb = LimbOf(other, victim, null);
        if (!Crush(victim, limb, speed))
        {
            return;
        }
        Shove(victim, RigidOf(missile));
    }

    /// <summary>
    /// Speed is the larger of the relative velocity and the missile's own speed. Example: a
    /// relative velocity of 2 with the missile moving at 3 gives 3. That reaches PropHitSpeed 2.5,
    /// so the hit crushes.
    /// </summary>
    private static void NoteContact(Collision2D col, GameObject missile, Body victim, Limb limb)
    {
        if (col == null || missile == null || !Loose.IsMissile(missile))
        {
            return;
        }
        if (!Foreign(victim, missile.transform))
        {
            return;
        }
        float speed = col.relativeVelocity.magnitude;
        Rigidbody2D sprite = RigidOf(missile);
        if (sprite != null && sprite.velocity.magnitude > speed)
        {
            speed = sprite.velocity.magnitude;
        }
        if (speed < PropHitSpeed)
        {
            return;
        }
        if (limb == null)
        {
            limb = LimbOf(null, victim, col);
        }
        if (!Crush(victim, limb, speed))
        {
            return;
        }
        Shove(victim, sprite);
    }

    /// <summary>
    /// Tries collider, then otherCollider, then the collision's game object. Each must be a missile
    /// and lie outside the victim's hierarchy.
    /// </summary>
    private static GameObject MissileOf(Collision2D col, Transform victim)
    {
        if (IsMissileSide(col.collider, victim))
        {
            return col.collider.gameObject;
        }
        if (IsMissileSide(col.otherCollider, victim))
        {
            return col.otherCollider.gameObject;
        }
        if (col.gameObject != null && Loose.IsMissile(col.gameObject) && !col.gameObject.transform.IsChildOf(victim))
        {
            return col.gameObject;
        }
        return null;
    }

    private static bool IsMissileSide(Collider2D col, Transform victim)
    {
        if (col == null || !Loose.IsMissile(col.gameObject))
        {
            return false;
        }
        return !col.transform.IsChildOf(victim);
    }

    /// <summary>
    /// Tries, in order: collider, otherCollider, the collision's object (through its collider, limb
    /// or parent Body), then each contact point's two colliders. Returns the first Body that
    /// Foreign accepts.
    /// </summary>
    private static Body ForeignBody(Collision2D col, Transform missile)
    {
        Body a = BodyOf(col.collider);
        if (Foreign(a, missile))
        {
            return a;
        }
        Body b = BodyOf(col.otherCollider);
        if (Foreign(b, missile))
        {
            return b;
        }
        if (col.gameObject != null)
        {
            Body c = BodyOf(col.gameObject.GetComponent<Collider2D>());
            if (c == null)
            {
                Limb limb = col.gameObject.GetComponent<Limb>();
                if (limb == null)
                {
                    limb = col.gameObject.GetComponentInParent<Limb>();
                }
                if (limb != null)
                {
                    c = limb.body;
                }
                if (c == null)
                {
                    c = col.gameObject.GetComponentInParent<Body>();
                }
            }
            if (Foreign(c, missile))
            {
                return c;
            }
        }
        int n = col.contactCount;
        for (int i = 0; i < n; i++)
        {
            ContactPoint2D p = col.GetContact(i);
            Body d = BodyOf(p.collider);
            if (Foreign(d, missile))
            {
                return d;
            }
            d = BodyOf(p.otherCollider);
            if (Foreign(d, missile))
            {
                return d;
            }
        }
        return null;
    }

    /// <summary>
    /// A body is rejected when it is the one Grab.Host returns, or when the missile sits inside it.
    /// A body therefore cannot be crushed by its own parts.
    /// </summary>
    private static bool Foreign(Body body, Transform missile)
    {
        if (body == null || missile == null)
        {
            return false;
        }
        if (body == Grab.Host())
        {
            return false;
        }
        return !missile.IsChildOf(body.transform);
    }

    private static Rigidbody2D RigidOf(GameObject go)
    {
        if (go == null)
        {
            return null;
        }
        Rigidbody2D rb = go.GetComponent<Rigidbody2D>();
        if (rb == null)
        {
            rb = go.GetComponentInParent<Rigidbody2D>();
        }
        return rb;
    }

    /// <summary>
    /// Moves part of the missile's velocity into every simulated limb. frac = m / (m + M), capped
    /// at 0.5, with both masses floored at 0.2. Example: missile mass 1 and limb mass 4 give frac
    /// 0.2. At velocity (10, 0), each limb gains (2, 0) and the missile loses (8, 0). Shoves with a
    /// squared magnitude under 0.01 are skipped.
    /// </summary>
    private static void Shove(Body victim, Rigidbody2D sprite)
    {
        if (victim == null || sprite == null || victim.limbs == null)
        {
            return;
        }
        float baseM = sprite.mass > 0.2f ? sprite.mass : 0.2f;
        float victimM = 0f;
        Limb[] limbs = victim.limbs;
        for (int i = 0; i < limbs.Length; i++)
        {
            Limb limb = limbs[i];
            if (limb != null && limb.rb != null)
            {
                victimM += limb.rb.mass;
            }
        }
        if (victimM < 0.2f)
        {
            victimM = 0.2f;
        }
        float frac = baseM / (baseM + victimM);
        if (frac > 0.5f)
        {
            frac = 0.5f;
        }
        Vector2 give = sprite.velocity * frac;
        if (give.sqrMagnitude < 0.01f)
        {
            return;
        }
        for (int j = 0; j < limbs.Length; j++)
        {
            Limb limb = limbs[j];
            if (limb != null && limb.rb != null && limb.rb.simulated)
            {
                limb.rb.velocity += give;
            }
        }
        sprite.velocity -= give * (victimM / baseM);
    }

    /// <summary>
    /// Acts only when one side of a body-on-body contact is the thrown body; the other side becomes
    /// the victim. Contacts at HitSpeed or slower are ignored.
    /// </summary>
    private static void Note(Body owner, Collision2D col, Limb ownerLimb)
    {
        if (live == null || owner == null || col == null)
        {
            return;
        }
        Body other = BodyOf(col.collider);
        if (other == null || other == owner)
        {
            return;
        }
        Body victim;
        if (owner == live)
        {
            victim = other;
        }
        else if (other == live)
        {
            victim = owner;
        }
        else
        {
            return;
        }
        if (col.relativeVelocity.magnitude <= HitSpeed)
        {
            return;
        }
        // The limb reported for this contact is used only if it belongs to the victim; otherwise
        // the limb closest to the contact is picked.
        Limb limb = (ownerLimb != null && ownerLimb.body == victim) ? ownerLimb : LimbOf(col.collider, victim, col);
        Crush(victim, limb, col.relativeVelocity.magnitude);
    }

    /// <summary>
    /// Returns false when throttled, which also skips Shove. Armor reduction divides the damage and
    /// is floored at 0.05, capping damage at 20 times base. Example: speed 10 with armor 0.5 takes
    /// 25 muscle health and 12 skin health and adds 1 bleed.
    /// </summary>
    private static bool Crush(Body victim, Limb limb, float speed)
    {
        if (victim == null || limb == null)
        {
            return false;
        }
        int id = victim.GetInstanceID();
        if (id == lastId && Time.time < nextTime)
        {
            return false;
        }
        lastId = id;
        nextTime = Time.time + 0.25f;
        float armor = limb.GetArmorReduction();
        if (armor < 0.05f)
        {
            armor = 0.05f;
        }
        // A head hit zeroes consciousness. Above 25 there is a 50% chance of dislocation, and
        // above 45 a separate 50% chance of a broken bone.
        if (limb.isHead)
        {
            victim.consciousness = 0f;
        }
        limb.muscleHealth -= (speed * 1.25f) / armor;
        limb.skinHealth -= (speed * 0.6f) / armor;
        limb.bleedAmount += (speed * 0.05f) / armor;
        if (UnityEngine.Random.value < 0.5f && speed > 25f)
        {
            limb.Dislocate();
        }
        if (UnityEngine.Random.value < 0.5f && speed > 45f)
        {
            limb.BreakBone();
        }
        limb.DamageWearables(0.25f);
        victim.Ragdoll();
        return true;
    }

    /// <summary>
    /// The Body a limb points to is preferred over a Body component found on the collider or its
    /// parents.
    /// </summary>
    private static Body BodyOf(Collider2D col)
    {
        if (col == null)
        {
            return null;
        }
        Limb limb = col.GetComponent<Limb>();
        if (limb == null)
        {
            limb = col.GetComponentInParent<Limb>();
        }
        if (limb != null && limb.body != null)
        {
            return limb.body;
        }
        Body body = col.GetComponent<Body>();
        if (body == null)
        {
            body = col.GetComponentInParent<Body>();
        }
        return body;
    }

    /// <summary>
    /// Falls back to the victim's limb closest to the first contact point. Without contacts it uses
    /// the collider's bounds centre, and without a collider the body's position.
    /// </summary>
    private static Limb LimbOf(Collider2D col, Body victim, Collision2D hit)
    {
        if (col != null)
        {
            Limb limb = col.GetComponent<Limb>();
            if (limb == null)
            {
                limb = col.GetComponentInParent<Limb>();
            }
            if (limb != null && limb.body == victim)
            {
                return limb;
            }
        }
        Vector2 point = victim.transform.position;
        if (hit != null && hit.contactCount > 0)
        {
            point = hit.GetContact(0).point;
        }
        else if (col != null)
        {
            point = col.bounds.center;
        }
        return victim.GetClosestLimb(point);
    }

    /// <summary>
    /// Takes the fastest of the body's rigidbody and its limbs and compares squared speeds: resting
    /// means under 4 units per second, so squared under 16. A missing body counts as rested.
    /// </summary>
    private static bool Rested(Body body)
    {
        if (body == null)
        {
            return true;
        }
        float speed = body.rb != null ? body.rb.velocity.sqrMagnitude : 0f;
        Limb[] limbs = body.limbs;
        if (limbs == null)
        {
            return speed < RestSpeed * RestSpeed;
        }
        for (int i = 0; i < limbs.Length; i++)
        {
            Limb limb = limbs[i];
            if (limb == null || limb.rb == null)
            {
                continue;
            }
            float s = limb.rb.velocity.sqrMagnitude;
            if (s > speed)
            {
                speed = s;
            }
        }
        return speed < RestSpeed * RestSpeed;
    }

    /// <summary>
    /// With ignore true, every collider of this body, inactive ones included, ignores every
    /// collider of each other Body; false turns those pairs back on. Only the false case also
    /// switches the body's limbs to continuous detection. The scene is searched for bodies on every
    /// call.
    /// </summary>
    private static void Collide(Body body, bool ignore)
    {
        if (body == null)
        {
            return;
        }
        if (!ignore)
        {
            body.SetLimbCollisionType(CollisionDetectionMode2D.Continuous);
        }
        Collider2D[] mine = body.GetComponentsInChildren<Collider2D>(true);
        Body[] all = UnityEngine.Object.FindObjectsOfType<Body>();
        for (int b = 0; b < all.Length; b++)
        {
            Body other = all[b];
            if (other == null || other == body)
            {
                continue;
            }
            Collider2D[] theirs = other.GetComponentsInChildren<Collider2D>(true);
            for (int i = 0; i < mine.Length; i++)
            {
                Collider2D a = mine[i];
                if (a == null)
                {
                    continue;
                }
                for (int j = 0; j < theirs.Length; j++)
                {
                    Collider2D c = theirs[j];
                    if (c == null || c == a)
                    {
                        continue;
                    }
                    Physics2D.IgnoreCollision(a, c, ignore);
                }
            }
        }
    }
}

// <summary>the beam, now drawn by the host for clients as well.</summary>
[HarmonyPatch(typeof(Con), "LateUpdate")]
internal static class RemindPatch
{
    /// <summary>
    /// Runs each frame on the server. With nothing held, the beam is hidden. A held networked body
    /// has its state pushed to clients, and the beam ends at its held limb. Otherwise the beam ends
    /// at an anchor or at the pulled rigidbody.
    /// </summary>
    private static void Postfix()
    {
        if (!Con._DEV_TELEKINESIS || !Multiplayer.IsNetworkActiveAndIsServer())
        {
            Beam.Hide();
            return;
        }
        GameObject held = Con._DEV_TELEKINESIS_OBJECT;
        if (held == null)
        {
            Beam.Hide();
            return;
        }
        Transform tip = null;
        NetBody nb;
        if (Grab.TryRemote(held, out nb) && nb.body != null)
        {
            nb.Server_RemindPlayersCurrentState(false);
            Limb limb = Grab.HeldLimb(held, nb.body);
            if (limb != null)
            {
                tip = limb.transform;
            }
        }
        else
        {
            Rigidbody2D rb;
            if (!Grab.TryAnchor(held, out tip))
            {
                if (Grab.TryPull(held, out rb))
                {
                    tip = rb.transform;
                }
            }
        }
        Body host = Grab.Host();
        if (tip == null || host == null)
        {
            Beam.Hide();
            return;
        }
        // The beam's far end is the point Link.Anchor returns for the tip after the tip is bound
        // to the cursor's world position.
        Link.Bind(tip, CasualtiesTogetherUtils.Util.GetCursorWorldPos());
        Vector2 victim = Link.Anchor(tip);
        // The beam starts at the host's rigidbody while it is standing. Otherwise it starts at its
        // upper torso, or at its transform if it has no torso body.
        Vector2 from = host.rb != null && host.standing ? host.rb.position : (Vector2)host.transform.position;
        if (!host.standing)
        {
            Limb torso = host.GetUpperTorso();
            if (torso != null && torso.rb != null)
            {
                from = torso.rb.position;
            }
        }
        Beam.Show(from, victim);
    }
}
