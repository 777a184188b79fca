using UnityEngine;

/// <summary>Postfix of Limb.Awake: a new limb takes on its body's skin.</summary>
internal static class LimbAwakePatch
{
    private static void Postfix(Limb __instance)
    {
        Body body = __instance.GetComponentInParent<Body>();
        if (body == null) return;
        if (MpBody.IsActive)
        {
            MpSkinSync.OnLimbRebuilt(body);
            return;
        }
        SpriteReplacerPlugin.ApplyToPart(body, __instance.GetComponent<SpriteRenderer>());
    }
}
