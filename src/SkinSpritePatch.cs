using UnityEngine;

/// <summary>
/// Prefix of the SpriteRenderer.sprite setter: a renderer with an active SkinSpriteReplacer gets the skin's
/// sprite, then SkinFacing picks the left-facing twin while the body faces left.
/// </summary>
internal static class SkinSpritePatch
{
    private static void Prefix(SpriteRenderer __instance, ref Sprite value)
    {
        SkinSpriteReplacer replacer = __instance.GetComponent<SkinSpriteReplacer>();
        if (replacer != null) value = replacer.Replace(value);
        value = SkinFacing.Choose(__instance, value);
    }
}
