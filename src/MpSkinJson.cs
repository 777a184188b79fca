/*
 * Holds the per-species sprite-name tables, the logic that swaps a face's head, eye and wound
 * sprites, and a holder for skin check results. The first time ApplyReplacementToFace gets a
 * non-empty map, it takes a FaceStock snapshot of the face. It then maps each sprite from that
 * snapshot through the map by name, falling back to DefaultSpriteExport's stock copy.
 * RestoreFaceToStock writes the snapshot back, or applies an empty map when there is none. The
 * snapshots live in one static dictionary keyed by instance id and pruned through StaleIds. Each
 * apply ends by classifying the head's species and reporting through SkinTrace.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Three species tables in the order experiment, milky, dune, matching the headSpecies values 0, 1
/// and 2 worked out in SkinFace. Each species holds 23 part groups in the same order, so a group
/// index names the same body part across species. A slot may be null, and some names, such as the
/// outline pairs and experimentNosebleed, are shared by all three.
/// </summary>
internal static class SkinJsonNames
{
    // Per species: sprite names grouped by part.
    internal static readonly string[][][] Species =
    {
        new[]
        {
            new[] { null, "experimentHeadBack", "experimentHeadBackMouth", "experimentHeadBackMouthMini",
                    "experimentHeadDisfigured1", "experimentHeadDisfigured1Healed",
                    "experimentHeadDisfigured2", "experimentHeadDisfigured2Healed",
                    "experimentHeadDisfigured3", "experimentHeadDisfigured3Healed" },
            new[] { "experimentEyeOpen", "experimentEyeClosed", "experimentEyeHalfClosed",
                    "experimentEyeHalfClosedBack", "experimentEyeHappy", "experimentEyePanic",
                    "experimentEyeSad", "experimentEyeSadBack", "experimentEyeScared",
                    "experimentEyeScaredBack", "experimentEyeLookBack", "experimentEyeLockedIn",
                    "experimentEyeLockedInBack", "experimentEyeGone", "experimentEyeGoneHealed" },
            new[] { "experimentNosebleed" },
            new[] { "experimentUpTorso" }, new[] { "experimentDownTorso" },
            new[] { "experimentUpArm" }, new[] { "experimentDownArm" },
            new[] { "experimentHandF", "experimentHandB" },
            new[] { "experimentThigh" }, new[] { "experimentCrus" }, new[] { "experimentFoot" },
            new[] { "experimentTail" },
            new[] { "headMiddle", "headoutline" }, new[] { "thoraxMiddle", "thoraxOutline" },
            new[] { "abdomenMiddle", "abdomenOutline" }, new[] { "armMiddle", "armOutline" },
            new[] { "forearmMiddle", "forearmOutline" }, new[] { "handMiddle", "handOutline" },
            new[] { "thighMiddle", "thighOutline" }, new[] { "crusMiddle", "crusOutline" },
            new[] { "footMiddle", "footOutline" },
            new[] { "disfiguredExpWound" }, new[] { "eyeGoneExpWound" }
        },
        new[]
        {
            new[] { "milkyheadback", "milkyheadbackmouthopen", "milkyheadbackmouthhalfopen",
                    "milkydisfigure1", "milkydisfigure1healed", "milkydisfigure2", "milkydisfigure2healed" },
            new[] { "milkyeyeopen", "milkyeyeopenback", "milkyeyeclosed", "milkyeyehalfclosed",
                    "milkyeyehalfclosedback", "milkyeyehappy", "milkyeyehappyback", "milkyeyepanic",
                    "milkyeyesad", "milkyeyesadback", "milkyeyescared", "milkyeyescaredback",
                    "milkyeyelockedin", "milkyeyelockedinback", "milkyeyegone", "milkyeyegonehealed" },
            new[] { "experimentNosebleed" },
            new[] { "milkytorso" }, new[] { "milkydowntorso" },
            new[] { "milkyuparm" }, new[] { "mildownarm" },
            new[] { "milkyhandf", "milkyhandb" },
            new[] { "milkythigh" }, new[] { "milkycrus" }, new[] { "milkyfoot" }, new[] { "milkytail" },
            new[] { "milkheadouter", "milkheadmiddle" },
            new[] { "thoraxMiddle", "thoraxOutline" }, new[] { "abdomenMiddle", "abdomenOutline" },
            new[] { "armMiddle", "armOutline" }, new[] { "forearmMiddle", "forearmOutline" },
            new[] { "handMiddle", "handOutline" },
            new[] { "thighMiddle", "thighOutline" }, new[] { "crusMiddle", "crusOutline" },
            new[] { "footMiddle", "footOutline" },
            new[] { "disfiguredExpWound" }, new[] { "eyeGoneExpWound" }
        },
        new[]
        {
            new[] { "duneHeadBack", "duneHeadMouth", "duneHeadMouthHalf", "duneDisfigured", "duneDisfiguredHealed" },
            new[] { "duneEyes", "duneEyesClosed", "duneEyesHalfClosed", "duneEyeHappy", "duneEyePanic",
                    "duneEyeSad", "duneEyeScared", "duneeyelockedin", "duneEyeGone", "duneEyeGoneHealed" },
            new[] { "experimentNosebleed" },
            new[] { "duneUpTorso" }, new[] { "duneDownTorso" },
            new[] { "duneUpArm", "duneUpArmAlt" }, new[] { "duneDownArm", "duneDownArmAlt" },
            new[] { "duneHand", "duneHandAlt" },
            new[] { "duneThigh", "duneThighAlt" }, new[] { "duneCrus" }, new[] { "duneFoot" }, new[] { "duneTail" },
            new[] { "headOuterDune", "headMiddleDune" },
            new[] { "thoraxMiddle", "thoraxOutline" }, new[] { "abdomenMiddle", "abdomenOutline" },
            new[] { "armMiddle", "armOutline" }, new[] { "forearmMiddle", "forearmOutline" },
            new[] { "handMiddle", "handOutline" },
            new[] { "thighMiddle", "thighOutline" }, new[] { "crusMiddle", "crusOutline" },
            new[] { "footMiddle", "footOutline" },
            new[] { "disfiguredExpWound" }, new[] { "eyeGoneExpWound" }
        }
    };
}

// Swaps the head, eye and wound sprites a face uses.
internal static class SkinFace
{
    /// <summary>
    /// Used by RestoreFaceToStock when a face has no snapshot; an empty map skips CaptureFaceStock
    /// and leaves each sprite to ReplaceSprite's stock fallback.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Sprite> EmptySpriteMap = new Dictionary<string, Sprite>();

    /// <summary>
    /// Snapshot of a face's replaceable sprite fields, taken before its first non-empty
    /// replacement; every later apply or restore starts from it, so replacements do not stack on
    /// one another.
    /// </summary>
    private sealed class FaceStock
    {
        internal Sprite DefaultHead;
        internal Sprite DefaultHeadMouth;
        internal Sprite DefaultHeadMouthHalf;
        internal Sprite EyesGone;
        internal Sprite EyesGoneHealed;
        internal Sprite[] DisfiguredHead;
        internal Sprite[] DisfiguredHeadHeal;
        internal Eye[] Eyes;
    }

    private static readonly Dictionary<int, FaceStock> FaceStocks = new Dictionary<int, FaceStock>();

    /// <summary>
    /// Threshold handed by reference to StaleIds.Prune, which may move it between calls; it starts
    /// at 8.
    /// </summary>
    private static int _faceStockPruneAt = 8;

    private static void CaptureFaceStock(FacialExpression face)
    {
        if (face == null) return;
        int key = face.GetInstanceID();
        // Only the first capture per face counts, so the snapshot keeps the sprites from before
        // any replacement.
        if (FaceStocks.ContainsKey(key)) return;
        FaceStock stock = new FaceStock
        {
            DefaultHead = PreferStock(face.defaultHead),
            DefaultHeadMouth = PreferStock(face.defaultHeadMouth),
            DefaultHeadMouthHalf = PreferStock(face.defaultHeadMouthHalf),
            EyesGone = PreferStock(face.eyesGone),
            EyesGoneHealed = PreferStock(face.eyesGoneHealed)
        };
        // The arrays are cloned and the eye list copied, so later writes into the face's own
        // arrays and list do not change the snapshot's arrays.
        if (face.disfiguredHead != null) stock.DisfiguredHead = (Sprite[])face.disfiguredHead.Clone();
        if (face.disfiguredHeadHeal != null) stock.DisfiguredHeadHeal = (Sprite[])face.disfiguredHeadHeal.Clone();
        if (face.eyeList != null) stock.Eyes = face.eyeList.ToArray();
        // Pruning runs before the new entry is added, so it cannot remove the fresh snapshot.
        StaleIds.Prune<FacialExpression, FaceStock>(FaceStocks, ref _faceStockPruneAt);
        FaceStocks[key] = stock;
        DefaultSpriteExport.Capture(face.defaultHead);
        DefaultSpriteExport.Capture(face.defaultHeadMouth);
        DefaultSpriteExport.Capture(face.defaultHeadMouthHalf);
    }

    /// <summary>
    /// Returns the sprite DefaultSpriteExport holds under the same name when it has a non-null one,
    /// otherwise the given sprite; null stays null.
    /// </summary>
    private static Sprite PreferStock(Sprite current)
    {
        if (current == null) return null;
        Sprite stock;
        return DefaultSpriteExport.TryGetStock(current.name, out stock) && stock != null
            ? stock
            : current;
    }

    // Without a captured stock, an empty map is applied instead.
    public static void RestoreFaceToStock(FacialExpression face)
    {
        if (face == null) return;
        FaceStock stock;
        if (FaceStocks.TryGetValue(face.GetInstanceID(), out stock))
        {
            face.defaultHead = stock.DefaultHead;
            face.defaultHeadMouth = stock.DefaultHeadMouth;
            face.defaultHeadMouthHalf = stock.DefaultHeadMouthHalf;
            face.eyesGone = stock.EyesGone;
            face.eyesGoneHealed = stock.EyesGoneHealed;
            if (stock.DisfiguredHead != null && face.disfiguredHead != null)
            {
                // Copies only the overlapping length: a stock of 3 and a face array of 2 restores
                // 2 slots and reads or writes nothing past either end.
                int n = Math.Min(stock.DisfiguredHead.Length, face.disfiguredHead.Length);
                for (int i = 0; i < n; i++) face.disfiguredHead[i] = stock.DisfiguredHead[i];
            }
            if (stock.DisfiguredHeadHeal != null && face.disfiguredHeadHeal != null)
            {
                int n = Math.Min(stock.DisfiguredHeadHeal.Length, face.disfiguredHeadHeal.Length);
                for (int i = 0; i < n; i++) face.disfiguredHeadHeal[i] = stock.DisfiguredHeadHeal[i];
            }
            if (stock.Eyes != null && face.eyeList != null)
            {
                int n = Math.Min(stock.Eyes.Length, face.eyeList.Count);
                for (int i = 0; i < n; i++) face.eyeList[i] = stock.Eyes[i];
            }
            if (face.nosebleedSprite != null)
            {
                // The nosebleed renderer is driven by its own SkinSpriteReplacer, so it is
                // restored through that component rather than through a field here.
                SkinSpriteReplacer nosebleed = face.nosebleedSprite.GetComponent<SkinSpriteReplacer>();
                if (nosebleed != null) nosebleed.Restore();
            }
            // Besides the defaultHead field, the head renderer's sprite is set directly.
            if (face.head != null && stock.DefaultHead != null) face.head.sprite = stock.DefaultHead;
            SkinTrace.Event(
                "face-restore-stock",
                "head=" + (stock.DefaultHead != null ? stock.DefaultHead.name : "-") + " " +
                SkinTrace.BodyState(face.body));
            // Returning here keeps the empty-map path below for faces that have no snapshot.
            return;
        }
        ApplyReplacementToFace(face, EmptySpriteMap);
    }

    public static void ApplyReplacementToFace(FacialExpression face)
    {
        // Uses the plugin's loaded sprite map, and only for a face whose body passes
        // MpBody.CanApply.
        if (face == null || !MpBody.CanApply(face.body)) return;
        ApplyReplacementToFace(face, SpriteReplacerPlugin.LoadedSprites);
    }

    public static void ApplyReplacementToFace(FacialExpression face, IReadOnlyDictionary<string, Sprite> sprites)
    {
        if (face == null) return;
        if (sprites == null) return;

        // Stock is captured only when there is something to replace.
        if (sprites.Count > 0) CaptureFaceStock(face);

        FaceStock stock;
        FaceStocks.TryGetValue(face.GetInstanceID(), out stock);

        // Old values come from the snapshot when one exists, so each apply maps the original
        // sprites. For example, after map A swapped the head, applying map B still looks up the
        // stock head's name, not A's sprite. With an empty map, this resets each field through
        // ReplaceSprite's fallback.
        Sprite oldHead = stock != null ? stock.DefaultHead : face.defaultHead;
        Sprite oldHeadMouth = stock != null ? stock.DefaultHeadMouth : face.defaultHeadMouth;
        Sprite oldHeadMouthHalf = stock != null ? stock.DefaultHeadMouthHalf : face.defaultHeadMouthHalf;
        Sprite oldEyesGone = stock != null ? stock.EyesGone : face.eyesGone;
        Sprite oldEyesGoneHealed = stock != null ? stock.EyesGoneHealed : face.eyesGoneHealed;
        string oldHeadName = oldHead != null ? oldHead.name : "-";

        SkinTrace.Event(
            "face-apply",
            SkinTrace.FaceApplySummary(face, sprites) + " " + SkinTrace.BodyState(face.body));

        face.defaultHead = ReplaceSprite(oldHead, sprites);
        face.defaultHeadMouth = ReplaceSprite(oldHeadMouth, sprites);
        face.defaultHeadMouthHalf = ReplaceSprite(oldHeadMouthHalf, sprites);
        face.eyesGone = ReplaceSprite(oldEyesGone, sprites);
        face.eyesGoneHealed = ReplaceSprite(oldEyesGoneHealed, sprites);

        if (face.nosebleedSprite != null)
        {
            // The nosebleed's current sprite is recorded first. The first apply then attaches a
            // SkinSpriteReplacer and applies it, while later applies only hand the existing one
            // the new map.
            DefaultSpriteExport.Capture(face.nosebleedSprite.sprite);
            SkinSpriteReplacer nosebleed = face.nosebleedSprite.GetComponent<SkinSpriteReplacer>();
            if (nosebleed == null)
            {
                nosebleed = SkinSpriteReplacer.Attach(face.nosebleedSprite, sprites);
                nosebleed.Apply();
            }
            else
            {
                nosebleed.SetSprites(sprites);
            }
        }

        if (face.disfiguredHead != null)
        {
            for (int i = 0; i < face.disfiguredHead.Length; i++)
            {
                Sprite source = face.disfiguredHead[i];
                // The snapshot entry at the same index is the source when the snapshot covers it;
                // slots beyond it map from their current sprite.
                if (stock != null && stock.DisfiguredHead != null && i < stock.DisfiguredHead.Length)
                    source = stock.DisfiguredHead[i];
                face.disfiguredHead[i] = ReplaceSprite(source, sprites);
            }
        }
        if (face.disfiguredHeadHeal != null)
        {
            for (int i = 0; i < face.disfiguredHeadHeal.Length; i++)
            {
                Sprite source = face.disfiguredHeadHeal[i];
                if (stock != null && stock.DisfiguredHeadHeal != null && i < stock.DisfiguredHeadHeal.Length)
                    source = stock.DisfiguredHeadHeal[i];
                face.disfiguredHeadHeal[i] = ReplaceSprite(source, sprites);
            }
        }

        if (face.eyeList != null)
        {
            for (int i = 0; i < face.eyeList.Count; i++)
            {
                Eye eye = face.eyeList[i];
                Eye source = eye;
                if (stock != null && stock.Eyes != null && i < stock.Eyes.Length)
                    source = stock.Eyes[i];
                eye.front = ReplaceSprite(source.front, sprites);
                eye.back = ReplaceSprite(source.back, sprites);
                // Storing the element back keeps the change in the list even when Eye is a value
                // type.
                face.eyeList[i] = eye;
            }
        }

        string newName = face.defaultHead != null ? face.defaultHead.name : "-";
        int headSpecies = -1;
        string lower = newName.ToLowerInvariant();
        // The tests run in order, so a name containing both dune and milk counts as 2. Example:
        // milkyheadback gives 1, experimentHeadBack gives 0 by its prefix, and the dash used for
        // no head matches neither substring nor the prefix.
        if (lower.Contains("dune")) headSpecies = 2;
        else if (lower.Contains("milk")) headSpecies = 1;
        else if (lower.StartsWith("experiment") || SkinImporter.HeadNames.Contains(newName)) headSpecies = 0;
        int bodySpecies = face.body != null ? face.body.charType : -1;
        // A clash is 1 only when both species are known, the body's charType is 0 to 2 and the two
        // differ, e.g. a dune head (2) on a charType 0 body.
        int headClash = headSpecies >= 0 && bodySpecies >= 0 && bodySpecies <= 2 && headSpecies != bodySpecies ? 1 : 0;

        string problemKey = "face-applied " + (face.body != null ? face.body.GetInstanceID() : 0);
        // stockMiss is 0 when the map holds an entry under the pre-apply head's name and 1
        // otherwise, so an empty map always reports 1. The problem key is per body, using 0 when
        // there is none.
        string detail = "beforeHead=" + oldHeadName + " afterHead=" + newName + " stockMiss=" + (sprites.Count > 0 && sprites.ContainsKey(oldHeadName) ? 0 : 1) + " headSpecies=" + headSpecies + " headClash=" + headClash + " map=" + sprites.Count + " " + SkinTrace.BodyState(face.body);
        SkinTrace.Problem(problemKey, detail);
    }

    /// <summary>
    /// Convenience form over the plugin's loaded sprite map.
    /// </summary>
    private static Sprite ReplaceSprite(Sprite s)
    {
        return ReplaceSprite(s, SpriteReplacerPlugin.LoadedSprites);
    }

    /// <summary>
    /// Capture runs before the null check. Lookup order: a non-null map entry under the sprite's
    /// name, then DefaultSpriteExport's stock sprite of that name, then the sprite itself. Example:
    /// with a map holding only duneFoot, a duneFoot sprite gets the map's sprite, while duneCrus
    /// falls to its stock copy if one was recorded.
    /// </summary>
    private static Sprite ReplaceSprite(Sprite s, IReadOnlyDictionary<string, Sprite> sprites)
    {
        DefaultSpriteExport.Capture(s);
        if (s == null) return null;
        Sprite repl;
        if (sprites != null && sprites.TryGetValue(s.name, out repl) && repl != null)
            return repl;
        Sprite stock;
        if (DefaultSpriteExport.TryGetStock(s.name, out stock)) return stock;
        return s;
    }
}

/// <summary>
/// Counts and messages from a skin check; Ok depends only on Errors, so warnings never fail it, and
/// TotalCount sums the three counts.
/// </summary>
internal sealed class SkinCheckResult
{
    internal int BodyCount, HeadCount, WoundViewCount;
    internal readonly List<string> Errors = new List<string>();
    internal readonly List<string> Warnings = new List<string>();
    internal bool Ok { get { return Errors.Count == 0; } }
    internal int TotalCount { get { return BodyCount + HeadCount + WoundViewCount; } }
}
