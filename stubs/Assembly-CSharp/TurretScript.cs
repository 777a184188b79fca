// Stand-in for the game's own classes (Assembly-CSharp): a shot fired by turrets and guns, and what it carries.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Where a shot starts, where it goes, what it passes through and how hard it hits players.</summary>
public class FireInfo
{
    public Vector2 pos;
    public Vector2 dir;
    public Transform ignoreTrans;
    public float playerDamageMultiplier = 1f;
    public bool doTinnitus = true, ignoreBody;
    public float structureDamage = 30f, animalDamage = 30f;
}

public class TurretScript : MonoBehaviour
{
    /// <summary>The shot travels along its ray; the first limb in the way takes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Shoot(FireInfo info)
    {
        if (info == null) return;
        foreach (RaycastHit2D hit in Physics2D.RaycastAll(info.pos, info.dir, 100f))
        {
            if (info.ignoreTrans != null && hit.transform.IsChildOf(info.ignoreTrans)) continue;
            Limb limb = hit.collider.GetComponent<Limb>();
            if (limb == null) continue;
            ShootApplyDamageLimb(limb, info, true);
            return;
        }
    }

    /// <summary>A bullet's wound: muscle and skin damage and bleeding.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ShootApplyDamageLimb(Limb limb, FireInfo info, bool playSound)
    {
        if (limb == null) return;
        float mult = info != null ? info.playerDamageMultiplier : 1f;
        limb.muscleHealth -= 30f * mult;
        limb.skinHealth -= 20f * mult;
        limb.bleedAmount += 5f * mult;
    }
}
