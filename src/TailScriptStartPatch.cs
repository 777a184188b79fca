using UnityEngine;

/// <summary>Postfix of TailScript.Start: the tail takes on its body's skin.</summary>
internal static class TailScriptStartPatch
{
    private static void Postfix(TailScript __instance)
    {
        Body body = __instance.GetComponentInParent<Body>();
        if (body == null) return;
        if (MpBody.IsActive)
        {
            MpSkinSync.OnBodyPartReady(body);
            return;
        }
        SpriteReplacerPlugin.ApplyToPart(body, __instance.GetComponent<SpriteRenderer>());
    }
}
