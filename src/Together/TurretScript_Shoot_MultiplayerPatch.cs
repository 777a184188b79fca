using CasualtiesTogetherUtils;
using HarmonyLib;

namespace Together;

/// <summary>
/// Shots of turrets and guns. Each body takes a bullet in its owner's game, which claims it to the
/// host (<see cref="TrapClaim"/>); a host-side replay of a shot the clients already claimed hurts no
/// body (<see cref="SuppressBodyDamage"/>).
/// </summary>
[HarmonyPatch(typeof(TurretScript), nameof(TurretScript.Shoot))]
public static class TurretScript_Shoot_MultiplayerPatch
{
    /// <summary>Set around a shot that must not hurt any body.</summary>
    public static bool SuppressBodyDamage;
    /// <summary>The shot being fired (or fired last).</summary>
    public static FireInfo last_fire_info;
    /// <summary>The body whose gun fired the shot, or null for a turret or trap.</summary>
    public static NetBody LastActiveShooter;

    private static bool _stolen;

    private static void Prefix(FireInfo info)
    {
        last_fire_info = info;
        LastActiveShooter = null;
        if (info != null && info.ignoreTrans != null)
        {
            Body shooter = info.ignoreTrans.GetComponentInParent<Body>();
            if (shooter != null && shooter.TryGetNetBody(out NetBody nb)) LastActiveShooter = nb;
        }
        if (Net.IsRunning) TrapClaim.BeginShot();
    }

    private static void Postfix()
    {
        if (Net.IsRunning) TrapClaim.EndShot();
    }

    /// <summary>The bullet wound as the game deals it, applied here on the body the host accepted a claim for.</summary>
    public static void Stolen_ShootApplyDamageLimb(Limb limb, FireInfo info, bool playSound)
    {
        _stolen = true;
        try
        {
            TurretScript.ShootApplyDamageLimb(limb, info ?? last_fire_info, playSound);
        }
        finally
        {
            _stolen = false;
        }
    }

    [HarmonyPatch(typeof(TurretScript), nameof(TurretScript.ShootApplyDamageLimb))]
    private static class ApplyDamageLimb
    {
        private static bool Prefix(Limb limb)
        {
            if (!Net.IsRunning || _stolen) return true;
            if (SuppressBodyDamage || limb == null || limb.body == null) return false;
            TrapClaim.NoteTurret(limb.body, limb);
            // Only the body's owner takes the bullet; the claim tells the host.
            return Util.IsBodyLocal(limb.body);
        }
    }
}
