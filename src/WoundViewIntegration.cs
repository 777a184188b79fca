/*
 * Keeps wound view images and sprite renderers in step with custom sprites. Each tracked view is
 * scanned, each child's first-seen sprite is stored under its instance ID as its stock sprite, and
 * that stock sprite's name selects either a replacement or a restore. The sprite table and the set
 * of colored wounds come per body from MpSkinSync when MpBody.CanApply refuses the body, and from
 * SpriteReplacerPlugin otherwise. Stock sprites and sizes sit in static dictionaries shared by all
 * views, which are pruned of destroyed objects once they grow past a moving threshold. After
 * swapping, Apply whitens colored wounds and passes the view to DefaultSpriteExport.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Swaps wound view sprites for custom ones and restores the stock sprites and sizes otherwise.
/// </summary>
internal static class WoundViewIntegration
{
    /// <summary>
    /// Both maps are keyed by Unity instance IDs of Image or SpriteRenderer components, so one map
    /// holds entries of both kinds.
    /// </summary>
    private static readonly Dictionary<int, Sprite> Originals = new Dictionary<int, Sprite>();
    private static readonly Dictionary<int, Vector2> StockSizes = new Dictionary<int, Vector2>();
    /// <summary>
    /// Views registered through Note; destroyed ones are removed lazily by Visit.
    /// </summary>
    private static readonly List<WoundView> Live = new List<WoundView>(4);
    /// <summary>
    /// Entry count at which the next prune runs; it starts at 8.
    /// </summary>
    private static int _prunePendingAt = 8;

    private static void PruneDestroyed()
    {
        if (Originals.Count < _prunePendingAt && StockSizes.Count < _prunePendingAt)
        {
            return;
        }

        // IDs from StaleIds.LiveIds for Image and SpriteRenderer are merged into one set, and
        // RemoveMissing prunes both maps against it.
        HashSet<int> live = StaleIds.LiveIds<Image>();
        live.UnionWith(StaleIds.LiveIds<SpriteRenderer>());
        StaleIds.RemoveMissing(Originals, live);
        StaleIds.RemoveMissing(StockSizes, live);
        // The threshold grows with what survives, which spreads out the pruning cost: with 30
        // stock sprites left, the next prune waits until either map reaches 60.
        _prunePendingAt = Math.Max(8, Originals.Count * 2);
    }

    internal static void Note(WoundView view)
    {
        // Contains keeps each view once; the check is a linear scan of the list.
        if (view == null || Live.Contains(view))
        {
            return;
        }
        Live.Add(view);
    }

    internal static void Visit(Action<WoundView> visit)
    {
        if (visit == null)
        {
            return;
        }
        // Walking backwards lets RemoveAt drop destroyed views without skipping the next entry.
        for (int i = Live.Count - 1; i >= 0; i--)
        {
            WoundView view = Live[i];
            if (view == null)
            {
                Live.RemoveAt(i);
                continue;
            }
            // Views whose scene is not valid are skipped but stay in the list.
            if (!view.gameObject.scene.IsValid())
            {
                continue;
            }
            visit(view);
        }
    }

    internal static void ApplyAll()
    {
        Visit(Apply);
    }

    internal static void RememberStock(Image image)
    {
        if (image == null || image.sprite == null)
        {
            return;
        }
        int id = image.GetInstanceID();
        // This overwrites any earlier stock entry, so the current sprite and size become the
        // restore target.
        Originals[id] = image.sprite;
        StockSizes[id] = image.rectTransform.sizeDelta;
    }

    /// <summary>
    /// Example: a stock sprite at 100 pixels per unit and a replacement at 200 double the native
    /// size; a zero on either side leaves the native size unchanged.
    /// </summary>
    private static void SizeLikeStock(Image image, Sprite stock, Sprite replacement)
    {
        image.SetNativeSize();
        if (stock != null && stock.pixelsPerUnit > 0f && replacement.pixelsPerUnit > 0f)
        {
            image.rectTransform.sizeDelta *= replacement.pixelsPerUnit / stock.pixelsPerUnit;
        }
    }

    internal static void Apply(WoundView view)
    {
        if (view == null)
        {
            return;
        }

        PruneDestroyed();
        IReadOnlyDictionary<string, Sprite> sprites = SpritesForView(view);
        HashSet<string> coloredWounds = ColoredForView(view);
        HashSet<string> appliedWoundSprites = new HashSet<string>();

        Image[] images = view.GetComponentsInChildren<Image>(true);
        foreach (Image image in images)
        {
            if (image == null || image.sprite == null)
            {
                continue;
            }

            int id = image.GetInstanceID();
            // The first sprite seen for an ID is treated as stock and reused on later calls, so
            // lookups keep using the stock name even after a swap.
            if (!Originals.TryGetValue(id, out Sprite original) || original == null)
            {
                original = image.sprite;
                Originals[id] = original;
            }
            // Stock size is refreshed only while the stock sprite is showing, so a replacement's
            // size never becomes the remembered stock size.
            if (image.sprite == original)
            {
                StockSizes[id] = image.rectTransform.sizeDelta;
            }
            DefaultSpriteExport.Capture(original);

            // A sprite without a custom counterpart gets the stock sprite back.
            if (sprites != null && sprites.TryGetValue(original.name, out Sprite replacement) && replacement != null)
            {
                if (image.sprite != replacement)
                {
                    image.sprite = replacement;
                    // FitToStock overwrites this native size right after; it reads it only when no
                    // stock size was recorded.
                    image.SetNativeSize();
                }
                FitToStock(image, id, original, replacement);
                appliedWoundSprites.Add(replacement.name);
            }
            else if (image.sprite != original)
            {
                // Restoring puts back the recorded stock size, so custom sizing does not linger.
                image.sprite = original;
                if (StockSizes.TryGetValue(id, out Vector2 stockSize))
                {
                    image.rectTransform.sizeDelta = stockSize;
                }
            }
        }

        SpriteRenderer[] renderers = view.GetComponentsInChildren<SpriteRenderer>(true);
        foreach (SpriteRenderer renderer in renderers)
        {
            if (renderer == null || renderer.sprite == null)
            {
                continue;
            }

            if (!Originals.TryGetValue(renderer.GetInstanceID(), out Sprite original) || original == null)
            {
                original = renderer.sprite;
                Originals[renderer.GetInstanceID()] = original;
            }
            DefaultSpriteExport.Capture(original);

            // Sprite renderers get no size change; on every pass they are assigned either the
            // replacement or the stock sprite.
            if (sprites != null && sprites.TryGetValue(original.name, out Sprite replacement) && replacement != null)
            {
                renderer.sprite = replacement;
                appliedWoundSprites.Add(replacement.name);
            }
            else
            {
                renderer.sprite = original;
            }
        }

        // Coloring runs after the swap because it matches on the sprite names now showing.
        ShowCustomColors(view, coloredWounds);

        // Export calls come last, after Capture has seen every stock sprite in this view.
        DefaultSpriteExport.ExportWoundSpecies(view);
        DefaultSpriteExport.ExportNew();
    }

    /// <summary>
    /// Scales the remembered stock size by the ratio between the custom and the stock sprite rects.
    /// </summary>
    private static void FitToStock(Image image, int id, Sprite stock, Sprite custom)
    {
        if (!StockSizes.TryGetValue(id, out Vector2 natural))
        {
            // Without a recorded stock size, the current size is used and stored; after
            // SetNativeSize that is the custom sprite's native size.
            natural = image.rectTransform.sizeDelta;
            StockSizes[id] = natural;
        }

        float stockWidth = stock != null ? stock.rect.width : 0f;
        float stockHeight = stock != null ? stock.rect.height : 0f;
        // A stock dimension of 0.5 pixels or less keeps scale 1 and avoids dividing by near zero.
        // Example: stock rect 64x32, custom rect 128x32 and stock size 50x25 give 100x25.
        float scaleX = stockWidth > 0.5f ? custom.rect.width / stockWidth : 1f;
        float scaleY = stockHeight > 0.5f ? custom.rect.height / stockHeight : 1f;
        image.rectTransform.sizeDelta = new Vector2(natural.x * scaleX, natural.y * scaleY);
    }

    internal static void ShowCustomColors(WoundView view)
    {
        ShowCustomColors(view, ColoredForView(view));
    }

    private static void ShowCustomColors(WoundView view, HashSet<string> colored)
    {
        if (view == null || view.limbImages == null || colored == null)
        {
            return;
        }

        foreach (Image container in view.limbImages)
        {
            if (container == null)
            {
                continue;
            }
            if (container.transform.childCount == 0)
            {
                continue;
            }
            // Only the first child of each limb container is checked as the wound image.
            Image wound = container.transform.GetChild(0).GetComponent<Image>();
            if (wound == null || wound.sprite == null)
            {
                continue;
            }
            if (!colored.Contains(wound.sprite.name))
            {
                continue;
            }
            Color color = wound.color;
            // Image color multiplies the sprite, so white shows the sprite's own colors while
            // alpha is kept; wounds outside the set keep their tint, which is not reset here.
            wound.color = new Color(1f, 1f, 1f, color.a);
        }
    }

    internal static void RefreshForBody(Body body)
    {
        if (body == null)
        {
            return;
        }
        Visit(view =>
        {
            // Views are matched by reference to the same Body.
            if (view.body == body)
            {
                Apply(view);
            }
        });
    }

    private static IReadOnlyDictionary<string, Sprite> SpritesForView(WoundView view)
    {
        Body body = view != null ? view.body : null;
        // A null view or body falls through to the plugin-wide sprites.
        if (body != null && !MpBody.CanApply(body))
        {
            return MpSkinSync.SpritesForBody(body);
        }
        return SpriteReplacerPlugin.LoadedSprites;
    }

    private static HashSet<string> ColoredForView(WoundView view)
    {
        Body body = view != null ? view.body : null;
        if (body != null && !MpBody.CanApply(body))
        {
            return MpSkinSync.ColoredWoundSpritesForBody(body);
        }
        return SpriteReplacerPlugin.ColoredWoundSprites;
    }
}
