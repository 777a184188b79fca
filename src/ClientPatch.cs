/*
 * Keeps tables keyed by Unity instance IDs and binds replacement sprite maps onto the renderers of
 * a Body. StaleIds prunes such tables of IDs whose objects no longer exist. It scans all loaded
 * objects of a type only after a table grows past a threshold that doubles as the table grows.
 * BodySkinBinding snapshots a Body's SpriteRenderers in Bind, and Apply attaches a
 * SkinSpriteReplacer to each renderer that has a sprite. Apply also reports through SkinTrace how
 * many slots stayed vanilla, and Reset and OnDestroy restore and destroy those replacers.
 */
using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

internal static class StaleIds
{
    /// <summary>
    /// Lower bound for the pruning threshold, so tables with fewer than 8 entries are never
    /// scanned.
    /// </summary>
    internal const int FirstThreshold = 8;

    // Directly identifies every live instance of the requested Unity object type.
    internal static HashSet<int> LiveIds<TObject>() where TObject : UnityEngine.Object
    {
        HashSet<int> ids = new HashSet<int>();
        foreach (TObject value in Resources.FindObjectsOfTypeAll<TObject>())
        {
            ids.Add(value.GetInstanceID());
        }
        return ids;
    }

    // Keeps normal lookups O(1) and fully reconciles changed object types or unknown growth.
    internal static void Prune<TObject, TValue>(Dictionary<int, TValue> table, ref int threshold) where TObject : UnityEngine.Object
    {
        // Below the threshold a call costs only a count check; the full scan of loaded objects
        // runs only once the table reaches it.
        if (table.Count < threshold)
        {
            return;
        }
        RemoveMissing(table, LiveIds<TObject>());
        // The new threshold is twice the surviving count, at least 8. For example, 20 entries
        // pruned to 3 give 8, and pruned to 15 they give 30, so the next scan waits until the
        // table roughly doubles.
        threshold = Mathf.Max(FirstThreshold, table.Count * 2);
    }

    internal static void Prune<TObject>(HashSet<int> table, ref int threshold) where TObject : UnityEngine.Object
    {
        if (table.Count < threshold)
        {
            return;
        }
        HashSet<int> live = LiveIds<TObject>();
        // Same rule as the dictionary overload, applied to a bare set of IDs.
        table.RemoveWhere(id => !live.Contains(id));
        threshold = Mathf.Max(FirstThreshold, table.Count * 2);
    }

    internal static void RemoveMissing<TValue>(Dictionary<int, TValue> table, HashSet<int> live)
    {
        // Keys are gathered first because removing from a Dictionary while enumerating its Keys
        // throws.
        List<int> remove = new List<int>();
        foreach (int id in table.Keys)
        {
            if (!live.Contains(id))
            {
                remove.Add(id);
            }
        }
        foreach (int id in remove)
        {
            table.Remove(id);
        }
    }
}

// Owns the sprite renderers for ONE Body, with its own sprite map.
public sealed class BodySkinBinding : MonoBehaviour
{
    private readonly List<SkinSpriteReplacer> _replacers = new List<SkinSpriteReplacer>();
    private readonly List<SpriteRenderer> _renderers = new List<SpriteRenderer>();
    private IReadOnlyDictionary<string, Sprite> _sprites;
    private IReadOnlyDictionary<string, Sprite> _package;

    internal string SetName { get; private set; }

    internal bool Wearing(IReadOnlyDictionary<string, Sprite> package)
    {
        // Matching is by reference, not contents, so an equal but different dictionary does not
        // count as worn, and null is never worn.
        return package != null && ReferenceEquals(_package, package);
    }

    // Slots whose renderers still show the vanilla sprite.
    internal int CountMissingRenderers()
    {
        // Scans this object's current children, including inactive ones, rather than the
        // _renderers snapshot, and counts renderers that have a sprite but no active replacer.
        int missing = 0;
        foreach (SpriteRenderer r in GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (r == null || r.sprite == null)
            {
                continue;
            }
            SkinSpriteReplacer rp = r.GetComponent<SkinSpriteReplacer>();
            if (rp == null || !rp.Active)
            {
                missing++;
            }
        }
        return missing;
    }

    internal void Bind(Body body, IReadOnlyDictionary<string, Sprite> sprites, string setName)
    {
        // The two-argument form treats the replaced slots as the full package.
        Bind(body, sprites, setName, sprites);
    }

    // sprites: the slots this component replaces. package: the full set.
    internal void Bind(Body body, IReadOnlyDictionary<string, Sprite> sprites, string setName, IReadOnlyDictionary<string, Sprite> package)
    {
        if (body == null)
        {
            return;
        }
        // A null package falls back to sprites, so Wearing still matches the map passed here.
        _package = package ?? sprites;
        SetName = setName ?? "";
        // Renderers are captured once here, including inactive ones. Apply works only from this
        // snapshot, so renderers added later are not covered until Bind runs again.
        _renderers.Clear();
        foreach (SpriteRenderer r in body.GetComponentsInChildren<SpriteRenderer>(true))
        {
            _renderers.Add(r);
        }
        _sprites = sprites;
        bool localDict = SkinTrace.UsesLocalSprites(sprites);
        bool localBody = MpBody.CanApply(body);
        SkinTrace.Event("bind", "set=" + SetName + " renderers=" + _renderers.Count + " localDict=" + (localDict ? 1 : 0)
            + " localBody=" + (localBody ? 1 : 0) + " " + SkinTrace.BodyState(body) + " " + SkinTrace.SlotSummary(SetName, sprites, body.charType));
        // Records a problem when a sprite map SkinTrace reports as local is bound to a body that
        // MpBody.CanApply rejects.
        if (!localBody && localDict)
        {
            SkinTrace.Problem("bind-local-onto-remote " + body.GetInstanceID(), "set=" + SetName + " net=" + MpBody.GetNetworkIdForBody(body).ToString() + " " + SkinTrace.BodyState(body));
        }
        Apply();
        SkinTrace.NoteDefaultLeak("bind", body);
    }

    internal void Apply()
    {
        // Replacers from the previous Apply are restored before new ones attach; unlike Reset,
        // this does not destroy them.
        foreach (SkinSpriteReplacer old in _replacers)
        {
            if (old != null)
            {
                old.Restore();
            }
        }
        _replacers.Clear();
        if (_sprites == null)
        {
            return;
        }
        int covered = 0;
        int missing = 0;
        System.Text.StringBuilder missingNames = new System.Text.StringBuilder();
        Body body = GetComponent<Body>();
        foreach (SpriteRenderer r in _renderers)
        {
            if (r == null || r.sprite == null)
            {
                continue;
            }
            // The name is read before the replacer runs because replacer.Apply may change
            // r.sprite.
            string vanillaName = r.sprite.name;
            SkinSpriteReplacer replacer = SkinSpriteReplacer.Attach(r, _sprites);
            replacer.Apply();
            _replacers.Add(replacer);
            string currentName = r.sprite != null ? r.sprite.name : "-";
            // A slot counts as missing only when the map has no key for the vanilla name and the
            // sprite name stayed the same. For example, a renderer showing "arm" with no "arm" key
            // is missing if it still shows "arm", and covered if it changed anyway.
            if (!_sprites.ContainsKey(vanillaName) && currentName == vanillaName)
            {
                missing++;
                // Only the first eight missing names are listed, comma-separated; the count keeps
                // rising past eight.
                if (missing <= 8)
                {
                    if (missingNames.Length > 0)
                    {
                        missingNames.Append(',');
                    }
                    missingNames.Append(vanillaName);
                }
            }
            else
            {
                covered++;
            }
        }
        string line = SkinTrace.RendererAudit(body, covered, missing, missingNames.ToString());
        SkinTrace.Problem("bind-result " + (body != null ? body.GetInstanceID() : 0).ToString(), "set=" + SetName + " " + line + " " + SkinTrace.BodyState(body));
    }

    internal void Reset()
    {
        foreach (SkinSpriteReplacer r in _replacers)
        {
            if (r != null)
            {
                r.Restore();
                // Unity defers Destroy to the end of the frame, so the components linger briefly
                // after Reset returns.
                UnityEngine.Object.Destroy(r);
            }
        }
        _replacers.Clear();
        _sprites = null;
        _package = null;
    }

    private void OnDestroy()
    {
        Reset();
    }
}
