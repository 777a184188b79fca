using UnityEngine;

namespace Together;

/// <summary>Impact damage on a limb in a session.</summary>
public static class Limb_ImpactDamage_MultiplayerPatch
{
    /// <summary>Applies an impact the session has already checked (a teammate's catch) to the limb.</summary>
    public static void Force(Limb limb, float force, Vector2 direction)
    {
        if (limb == null) return;
        limb.ImpactDamage(force, direction);
    }
}
