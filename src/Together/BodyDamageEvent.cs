/*
 * Records one damage, death or revive event against a networked body: what hit it, where both
 * stood, which weapon, how much damage, and when the record lapses. Each constructor stamps the
 * current UTC time plus an expiry, which is 30 seconds by default and 20 for building attacks, and
 * fills only the fields its kind uses. The predicate methods classify a record by its type and by
 * which attacker field is set.
 */
using System;
using System.Collections.Generic;
using Unity.VisualScripting;
using UnityEngine;

namespace Together;

public class BodyDamageEvent
{
    public enum DamageEventType
    {
        CustomDeathMessage,
        PlayerAttack,
        BuildingAttack,
        Revive,
        Environment
    }
    public DamageEventType type;

    public DateTime timestamp;
    public DateTime expirationTime;

    /// <summary>
    /// Free-form extra values keyed by name; no constructor here creates it, so it stays null until
    /// assigned.
    /// </summary>
    public Dictionary<string, System.Object> data;

    public NetBody attackerBody;
    public BuildingEntity attackerBuilding;

    public NetBody victim;

    public Vector2 attackerPos;
    public Vector2 victimPos;

    public Item weapon;
    public string weaponItemId;
    public string attackerBuildingId;

    public float damage;

    public string deathMessage;

    public override string ToString()
    {
        if (this == null) return "";
        return $"BodyDamageEvent({type}, {attackerBody.ToSafeString()} {attackerBuilding.ToSafeString()} {victim.ToSafeString()})";
    }

    public bool IsPlayerAttack()
    {
        // A PlayerAttack type alone is not enough; an attacker body must also be set.
        return type == DamageEventType.PlayerAttack && attackerBody != null;
    }

    /// <summary>
    /// Also accepts PlayerAttack records with a building set. Returns true only when the building
    /// yields a tracker; otherwise tracker stays null.
    /// </summary>
    public bool IsBuildingAttack(out SyncInfoGameObjectTracker tracker)
    {
        tracker = null;
        if (type == DamageEventType.PlayerAttack || type == DamageEventType.BuildingAttack)
        {
            if (attackerBuilding != null)
                return attackerBuilding.TryGetTracker(out tracker);
        }

        return false;
    }

    public bool IsSuicide()
    {
        return type == DamageEventType.PlayerAttack && attackerBody == victim;
    }

    public BodyDamageEvent()
    {
    }

    /// <summary>
    /// Expiration is in seconds after now; the default 30 gives expirationTime = timestamp + 30 s.
    /// The victim position is captured only when a target is given.
    /// </summary>
    public BodyDamageEvent(string deathText, NetBody target, double expiration = 30)
    {
        type = DamageEventType.CustomDeathMessage;
        victim = target;
        if (target != null)
            victimPos = target.position;
        timestamp = DateTime.UtcNow;
        expirationTime = timestamp.AddSeconds(expiration);
        
        deathMessage = deathText;
    }

    public BodyDamageEvent(DamageEventType type, NetBody target)
    {
        this.type = type;
        victim = target;
        if (target != null)
            victimPos = target.position;
        timestamp = DateTime.UtcNow;
        expirationTime = timestamp.AddSeconds(30);
    }

    /// <summary>
    /// Both bodies are read unguarded for their positions, so neither may be null; weaponItemId
    /// stays null when no weapon is passed.
    /// </summary>
    public BodyDamageEvent(NetBody evil, NetBody target, Item weapon, float dmg)
    {
        type = DamageEventType.PlayerAttack;
        timestamp = DateTime.UtcNow;
        expirationTime = timestamp.AddSeconds(30);
        attackerPos = evil.position;
        victimPos = target.position;
        victim = target;
        attackerBody = evil;
        this.weapon = weapon;
        if (weapon != null)
            weaponItemId = weapon.id;
        damage = dmg;
        attackerBuildingId = evil.ToString();
    }

    /// <summary>
    /// Uses a shorter 20-second lifetime than the other kinds.
    /// </summary>
    public BodyDamageEvent(BuildingEntity evil, NetBody target, float dmg)
    {
        type = DamageEventType.BuildingAttack;
        timestamp = DateTime.UtcNow;
        expirationTime = timestamp.AddSeconds(20);
        attackerPos = evil.transform.position;
        victimPos = target.position;
        victim = target;
        attackerBuilding = evil;
        damage = dmg;
        attackerBuildingId = evil.id;
    }
}
