/*
 * Keeps a two-way pairing between right-facing sprites and their mirrored left copies, and picks
 * the copy that matches a body's facing. Choose swaps a sprite for its partner when the owning
 * Body's isRight disagrees with it. Refresh reassigns each paired sprite on a body's renderers.
 * Both return at once while no pair is linked, and MirrorTexture flips a texture to make the left
 * image.
 */
using System.Collections.Generic;
using UnityEngine;

internal static class BodySwitchDirPatch
{
    private static void Postfix(Body __instance)
    {
        SkinFacing.Refresh(__instance);
    }
}

internal static class SkinFacing
{
    /// <summary>
    /// Per-body cache of child sprite renderers, inactive ones included, filled on the first
    /// Refresh and reused afterwards.
    /// </summary>
    private sealed class BodyRenderers : MonoBehaviour
    {
        internal SpriteRenderer[] Renderers;
    }

    private static readonly Dictionary<Sprite, Sprite> LeftOfRight = new Dictionary<Sprite, Sprite>();
    private static readonly Dictionary<Sprite, Sprite> RightOfLeft = new Dictionary<Sprite, Sprite>();

    internal static int LinkCount { get { return LeftOfRight.Count; } }

    internal static void Link(Sprite right, Sprite leftMirrored)
    {
        // Casting to object compares references only, skipping Unity's overloaded null check that
        // also treats destroyed objects as null.
        if ((object)right == null || (object)leftMirrored == null) return;
        // Dropping any earlier pairing for right first keeps the reverse map free of a stale left
        // entry.
        Unlink(right);
        LeftOfRight[right] = leftMirrored;
        RightOfLeft[leftMirrored] = right;
    }

    internal static void Unlink(Sprite right)
    {
        if ((object)right == null) return;
        Sprite left;
        if (!LeftOfRight.TryGetValue(right, out left)) return;
        LeftOfRight.Remove(right);
        if ((object)left != null) RightOfLeft.Remove(left);
    }

    internal static Sprite Choose(SpriteRenderer renderer, Sprite value)
    {
        if (LeftOfRight.Count == 0 || renderer == null || value == null) return value;
        Sprite mirrored;
        bool toLeft = LeftOfRight.TryGetValue(value, out mirrored);
        Sprite original = null;
        bool toRight = !toLeft && RightOfLeft.TryGetValue(value, out original);
        if (!toLeft && !toRight) return value;
        Body body = renderer.GetComponentInParent<Body>();
        if (body == null) return value;
        // Example: value is a linked right sprite R with left copy L; a body with isRight false
        // gets L, while a right-facing body falls through the next line and keeps R.
        if (!body.isRight) return toLeft && mirrored != null ? mirrored : value;
        return toRight && original != null ? original : value;
    }

    internal static void Refresh(Body body)
    {
        if (LeftOfRight.Count == 0 || body == null) return;
        BodyRenderers cached = body.GetComponent<BodyRenderers>();
        if (cached == null)
        {
            cached = body.gameObject.AddComponent<BodyRenderers>();
            cached.Renderers = body.GetComponentsInChildren<SpriteRenderer>(true);
        }
        foreach (SpriteRenderer r in cached.Renderers)
        {
            if (r == null) continue;
            Sprite sprite = r.sprite;
            if (sprite == null) continue;
            if (!LeftOfRight.ContainsKey(sprite) && !RightOfLeft.ContainsKey(sprite)) continue;
            r.sprite = sprite;
        }
    }

    internal static void MirrorTexture(Texture2D texture)
    {
        int width = texture.width;
        Color32[] pixels = texture.GetPixels32();
        for (int y = 0; y < texture.height; y++)
            System.Array.Reverse(pixels, y * width, width);
        texture.SetPixels32(pixels);
        texture.Apply(false);
    }
}
