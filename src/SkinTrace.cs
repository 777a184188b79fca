using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Diagnostics of the skin replacer: events go to the debug log, problems to the log once per key until their
/// detail changes, and small helpers describe bodies, slots and packages in one line.
/// </summary>
internal static class SkinTrace
{
    private static readonly Dictionary<string, string> LastProblem = new Dictionary<string, string>();

    internal static void Event(string name, string detail)
    {
        if (SpriteReplacerPlugin.Log != null) SpriteReplacerPlugin.Log.LogDebug("[skin] " + name + " " + detail);
    }

    internal static void Problem(string key, string detail)
    {
        string last;
        if (LastProblem.TryGetValue(key, out last) && last == detail) return;
        // The table is bounded: an old key that comes back is logged again.
        if (LastProblem.Count > 256) LastProblem.Clear();
        LastProblem[key] = detail;
        if (SpriteReplacerPlugin.Log != null) SpriteReplacerPlugin.Log.LogInfo("[skin] " + key + " " + detail);
    }

    internal static string BodyState(Body body)
    {
        if (body == null) return "body=-";
        return "body=" + body.GetInstanceID() + " char=" + body.charType + " right=" + (body.isRight ? 1 : 0)
            + " limbs=" + (body.limbs == null ? 0 : body.limbs.Length);
    }

    internal static string SlotSummary(string slot, IReadOnlyDictionary<string, Sprite> sprites, int species)
    {
        return "slot=" + (string.IsNullOrEmpty(slot) ? "-" : slot) + " species=" + species + " sprites=" + (sprites == null ? 0 : sprites.Count);
    }

    internal static string Ids(uint networkClientId, uint playerId)
    {
        return "net=" + networkClientId + " player=" + playerId;
    }

    /// <summary>True when the map is the local player's own loaded skin.</summary>
    internal static bool UsesLocalSprites(IReadOnlyDictionary<string, Sprite> sprites)
    {
        return sprites != null && ReferenceEquals(sprites, SpriteReplacerPlugin.LoadedSprites);
    }

    internal static string RendererAudit(Body body, int covered, int missing, string missingNames)
    {
        return "covered=" + covered + " missing=" + missing + (missing > 0 ? " [" + missingNames + "]" : "");
    }

    internal static string PackageSummary(MpSkinPackage package)
    {
        if (package == null) return "package=-";
        string hash = package.Hash ?? "";
        return "set=" + package.SetName + " species=" + package.Species + " sprites=" + (package.Sprites == null ? 0 : package.Sprites.Count)
            + " hash=" + (hash.Length > 8 ? hash.Substring(0, 8) : hash);
    }

    internal static string FaceApplySummary(FacialExpression face, IReadOnlyDictionary<string, Sprite> sprites)
    {
        string head = face.defaultHead != null ? face.defaultHead.name : "-";
        bool hasHead = sprites != null && face.defaultHead != null && sprites.ContainsKey(face.defaultHead.name);
        return "face=" + face.GetInstanceID() + " head=" + head + " mapHasHead=" + (hasHead ? 1 : 0) + " map=" + (sprites == null ? 0 : sprites.Count);
    }

    /// <summary>
    /// Notes a bound body whose renderers still show a game sprite that its skin replaces: the skin "leaked" the
    /// default art.
    /// </summary>
    internal static void NoteDefaultLeak(string where, Body body)
    {
        if (body == null) return;
        BodySkinBinding binding = body.GetComponent<BodySkinBinding>();
        if (binding == null) return;
        int leaks = 0;
        StringBuilder names = new StringBuilder();
        foreach (SpriteRenderer renderer in body.GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (renderer == null || renderer.sprite == null) continue;
            SkinSpriteReplacer replacer = renderer.GetComponent<SkinSpriteReplacer>();
            if (replacer == null || !replacer.Active || !replacer.Covers(renderer.sprite)) continue;
            leaks++;
            if (leaks <= 4) names.Append(names.Length > 0 ? "," : "").Append(renderer.sprite.name);
        }
        if (leaks > 0) Problem("default-leak " + body.GetInstanceID(), "at=" + where + " count=" + leaks + " [" + names + "] " + BodyState(body));
    }
}
