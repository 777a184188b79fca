/*
 * Keeps the game's own sprites and writes them out as PNG files under each species' root, in the
 * default folder's Body, Head or WoundView subfolder. Capture fills a name-keyed cache that
 * ExportNew later writes out. ExportWoundSpecies and ExportPrefabs instead read sprites straight
 * from wound views and species prefabs. Every write path ends in WriteNew or the same steps: build
 * the path, skip an existing file, encode, create the folder, write. Encode copies a sprite's
 * pixels through a temporary render target, so textures that cannot be read directly can still be
 * exported.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

// Writes the game's own sprites as PNG files into each species' skin folder:
//
//   <species root>/default/Body/<sprite name>.png
//   <species root>/default/Head/<sprite name>.png
//   <species root>/default/WoundView/<sprite name>.png
//
// Files that already exist are never overwritten.
internal static class DefaultSpriteExport
{
    // The folder holding a species' default sprites inside its own skin folder.
    private const string FolderName = "default";

    /// <summary>
    /// The position of each path is the species number that ExportPrefabs passes on, so entry 0
    /// writes into species 0's root, entry 1 into species 1's, and so on; reordering the entries
    /// moves files between species.
    /// </summary>
    private static readonly string[] PrefabPaths = new string[]
    {
        "Special/Characters/Experiment",
        "Special/Characters/Milky",
        "Special/Characters/Dune"
    };

    // The game's own sprites, keyed by name.
    private static readonly Dictionary<string, Sprite> Captured = new Dictionary<string, Sprite>(System.StringComparer.Ordinal);

    // Remembers the game's own sprite under its name, for exporting to a folder.
    internal static void Capture(Sprite sprite)
    {
        // A destroyed Unity object also compares equal to null here, so stale references are
        // skipped too.
        if (sprite == null)
        {
            return;
        }
        string name = sprite.name;
        // The first sprite seen under a name wins; a later sprite with the same name is ignored,
        // so a skin applied afterwards cannot replace the stored default.
        if (string.IsNullOrEmpty(name) || Captured.ContainsKey(name))
        {
            return;
        }
        // Only names listed in one of the importer's three name sets are kept, because ExportNew
        // needs a subfolder for each entry.
        if (FolderFor(name) == null)
        {
            return;
        }
        // A sprite the replacer loaded itself is not one of the game's defaults.
        if (SpriteReplacerPlugin.LoadedSprites != null
            && SpriteReplacerPlugin.LoadedSprites.TryGetValue(name, out Sprite existing)
            && ReferenceEquals(existing, sprite))
        {
            return;
        }
        // The cache holds the sprite reference itself, so the sprite is only encoded when an
        // export runs.
        Captured[name] = sprite;
    }

    // The game's own sprite for a name, if it was captured.
    internal static bool TryGetStock(string name, out Sprite sprite)
    {
        // An empty or null name never matches, which keeps the out value defined for callers.
        if (string.IsNullOrEmpty(name))
        {
            sprite = null;
            return false;
        }
        // A cached entry whose sprite has since been destroyed reports false, so callers fall back
        // to the sprite they already have.
        return Captured.TryGetValue(name, out sprite) && sprite != null;
    }

    /// <summary>
    /// Picks the subfolder from the importer's name sets in the order body, head, wound view; a
    /// name in several sets goes to the first match, and an unknown name yields null.
    /// </summary>
    private static string FolderFor(string name)
    {
        if (SkinImporter.BodyNames.Contains(name))
        {
            return "Body";
        }
        if (SkinImporter.HeadNames.Contains(name))
        {
            return "Head";
        }
        if (SkinImporter.WoundViewNames.Contains(name))
        {
            return "WoundView";
        }
        return null;
    }

    // Writes every captured default that has no file on disk yet; existing files
    // always win, so nothing customized is overwritten. Returns the number written.
    internal static int ExportNew()
    {
        // With nothing captured there is nothing to write and nothing is logged.
        if (Captured.Count == 0)
        {
            return 0;
        }
        int written = 0;
        // Each sprite's species comes from its name via SpeciesFolder, not from where it was
        // captured.
        foreach (KeyValuePair<string, Sprite> pair in Captured)
        {
            string subfolder = FolderFor(pair.Key);
            if (subfolder == null)
            {
                continue;
            }
            // The path is built as species root, then "default", then the subfolder, then the name
            // with ".png", which is the same layout WriteNew uses.
            string path = Path.Combine(SpriteReplacerPlugin.SpeciesRoot(SpeciesFolder(pair.Key)), FolderName);
            path = Path.Combine(path, subfolder);
            path = Path.Combine(path, pair.Key + ".png");
            // An existing file, whether exported earlier or edited by the user, is left alone and
            // not counted.
            if (File.Exists(path))
            {
                continue;
            }
            // Encode returns null when the texture is missing or cannot be read; such sprites are
            // skipped without stopping the loop.
            byte[] png = pair.Value != null ? Encode(pair.Value) : null;
            if (png == null)
            {
                continue;
            }
            // A failure on one file is logged and the loop moves on, so one locked or invalid path
            // does not block the rest.
            try
            {
                // CreateDirectory also creates missing parent folders and does nothing when the
                // folder exists.
                Directory.CreateDirectory(Path.Combine(Path.Combine(SpriteReplacerPlugin.SpeciesRoot(SpeciesFolder(pair.Key)), FolderName), subfolder));
                File.WriteAllBytes(path, png);
                written++;
            }
            catch (System.Exception ex)
            {
                SpriteReplacerPlugin.Log.LogWarning("Could not export default sprite " + path + ": " + ex.Message);
            }
        }
        if (written > 0)
        {
            SpriteReplacerPlugin.Log.LogInfo("Exported " + written + " default sprites.");
        }
        return written;
    }

    // Exports the sprites of every loaded wound view.
    internal static int ExportLoadedWoundViews()
    {
        int written = 0;
        // Visit calls the callback once per loaded wound view, and the totals add up through the
        // captured local.
        WoundViewIntegration.Visit(view =>
        {
            written += ExportWoundSpecies(view);
        });
        return written;
    }

    /// <summary>
    /// Returns how many new files were written for one wound view, across all three species
    /// folders.
    /// </summary>
    internal static int ExportWoundSpecies(WoundView view)
    {
        if (view == null)
        {
            return 0;
        }
        // The head sprites come in pairs, one pair per species.
        if (view.headCharSprites == null || view.headCharSprites.Length < 6)
        {
            return 0;
        }
        // Pair p, at indices 2p and 2p+1, belongs to species p; for example indices 2 and 3 go to
        // species 1's WoundView folder.
        int written = 0;
        // The loop counter is passed to WriteNew as the species number.
        for (int reaction = 0; reaction < 3; reaction++)
        {
            Sprite outer = view.headCharSprites[reaction * 2];
            Sprite middle = view.headCharSprites[reaction * 2 + 1];
            if (WriteNew(reaction, "WoundView", outer))
            {
                written++;
            }
            if (WriteNew(reaction, "WoundView", middle))
            {
                written++;
            }
        }
        // The other known wound view images are written for every species.
        Image[] images = view.GetComponentsInChildren<Image>(true);
        // The lookup includes inactive children, so images that are hidden at the moment are
        // exported as well.
        for (int i = 0; i < images.Length; i++)
        {
            Image image = images[i];
            // Only sprites whose names appear in the importer's wound view set are written; other
            // images on the view are ignored.
            if (image == null || image.sprite == null || !SkinImporter.WoundViewNames.Contains(image.sprite.name))
            {
                continue;
            }
            // A worn skin's sprite carries the stock name: the game's own sprite is written.
            Sprite sprite;
            if (!TryGetStock(image.sprite.name, out sprite))
            {
                sprite = image.sprite;
            }
            // A repeated head image is already covered above.
            if (IsHeadSprite(view, sprite))
            {
                continue;
            }
            // These images have no species of their own, so the same sprite is written into all
            // three species folders, and each of the three writes counts separately.
            for (int reaction = 0; reaction < 3; reaction++)
            {
                if (WriteNew(reaction, "WoundView", sprite))
                {
                    written++;
                }
            }
        }
        if (written > 0)
        {
            SpriteReplacerPlugin.Log.LogInfo("Exported " + written + " species wound view sprites.");
        }
        return written;
    }

    // The species whose folder holds a sprite; all other names belong to the first.
    private static int SpeciesFolder(string name)
    {
        // Only these four exact names are routed away from species 0; the comparison is ordinal
        // and case sensitive.
        if (name == "milkheadouter" || name == "milkheadmiddle")
        {
            return 1;
        }
        if (name == "headOuterDune" || name == "headMiddleDune")
        {
            return 2;
        }
        return 0;
    }

    /// <summary>
    /// Matches on the same reference or the same name, so a different sprite object that shares a
    /// stock head name still counts; null entries are skipped, and the caller has already checked
    /// that the array exists.
    /// </summary>
    private static bool IsHeadSprite(WoundView view, Sprite sprite)
    {
        for (int i = 0; i < view.headCharSprites.Length; i++)
        {
            Sprite head = view.headCharSprites[i];
            if (head != null && (ReferenceEquals(head, sprite) || head.name == sprite.name))
            {
                return true;
            }
        }
        return false;
    }

    // Exports the sprites of each species prefab into that species' folder.
    // Missing files only.
    internal static int ExportPrefabs()
    {
        // Counts files newly written across all species prefabs; a prefab that fails to load is
        // logged and skipped.
        int written = 0;
        for (int i = 0; i < PrefabPaths.Length; i++)
        {
            // Resources.Load returns null when no asset exists at the path.
            GameObject prefab = Resources.Load<GameObject>(PrefabPaths[i]);
            if (prefab == null)
            {
                SpriteReplacerPlugin.Log.LogWarning("Could not load " + PrefabPaths[i] + " for the default skin.");
                continue;
            }
            int body = 0;
            int head = 0;
            int bodyWrote = 0;
            int headWrote = 0;
            // Limbs and tails carry no category of their own, so their sprites are sorted by
            // Bucket with Body as the fallback.
            Limb[] limbs = prefab.GetComponentsInChildren<Limb>(true);
            for (int l = 0; l < limbs.Length; l++)
            {
                SpriteRenderer renderer = limbs[l].GetComponent<SpriteRenderer>();
                if (renderer == null || renderer.sprite == null)
                {
                    continue;
                }
                // The sprite is written into species i's folder, where i is the prefab's position
                // in PrefabPaths.
                CountPart(i, renderer.sprite, "Body", ref body, ref head, ref bodyWrote, ref headWrote);
            }
            TailScript[] tails = prefab.GetComponentsInChildren<TailScript>(true);
            for (int t = 0; t < tails.Length; t++)
            {
                SpriteRenderer renderer = tails[t].GetComponent<SpriteRenderer>();
                if (renderer == null || renderer.sprite == null)
                {
                    continue;
                }
                CountPart(i, renderer.sprite, "Body", ref body, ref head, ref bodyWrote, ref headWrote);
            }
            // Face sprites come from the facial expressions and always go to Head.
            FacialExpression[] faces = prefab.GetComponentsInChildren<FacialExpression>(true);
            for (int f = 0; f < faces.Length; f++)
            {
                // The head counters are shared, so face sprites and limb sprites sorted into Head
                // add to the same totals.
                CollectFace(i, faces[f], ref head, ref headWrote);
            }
            // Only files actually written count toward the result; the found counters are not
            // added in.
            written += bodyWrote + headWrote;
        }
        return written;
    }

    // Writes the sprites the facial expression holds in its fields and lists.
    private static void CollectFace(int species, FacialExpression face, ref int found, ref int wrote)
    {
        // Each call adds 1 when a new file was written and 0 otherwise, and also increments found
        // for every non-null sprite.
        wrote += WriteHead(species, face.defaultHead, ref found);
        wrote += WriteHead(species, face.defaultHeadMouth, ref found);
        wrote += WriteHead(species, face.defaultHeadMouthHalf, ref found);
        wrote += WriteHead(species, face.eyesGone, ref found);
        wrote += WriteHead(species, face.eyesGoneHealed, ref found);
        // Image-backed fields may be unset on some expressions, so each one is null-checked before
        // its sprite is read.
        if (face.head != null)
        {
            wrote += WriteHead(species, face.head.sprite, ref found);
        }
        if (face.eyes != null)
        {
            wrote += WriteHead(species, face.eyes.sprite, ref found);
        }
        if (face.nosebleedSprite != null)
        {
            wrote += WriteHead(species, face.nosebleedSprite.sprite, ref found);
        }
        if (face.disfiguredHead != null)
        {
            for (int i = 0; i < face.disfiguredHead.Length; i++)
            {
                wrote += WriteHead(species, face.disfiguredHead[i], ref found);
            }
        }
        if (face.disfiguredHeadHeal != null)
        {
            for (int i = 0; i < face.disfiguredHeadHeal.Length; i++)
            {
                wrote += WriteHead(species, face.disfiguredHeadHeal[i], ref found);
            }
        }
        // Each eye adds two sprites, front and back; a face with three eyes therefore adds up to
        // six writes.
        if (face.eyeList != null)
        {
            for (int i = 0; i < face.eyeList.Count; i++)
            {
                // Entries in the eye list are not null-checked here.
                Eye eye = face.eyeList[i];
                wrote += WriteHead(species, eye.front, ref found);
                wrote += WriteHead(species, eye.back, ref found);
            }
        }
    }

    /// <summary>
    /// Sorts one sprite into a bucket, writes it into that species subfolder, and bumps the
    /// matching found and written counters.
    /// </summary>
    private static void CountPart(int species, Sprite sprite, string fallback,
        ref int body, ref int head, ref int bodyWrote, ref int headWrote)
    {
        if (sprite == null)
        {
            return;
        }
        // Bucket can also return "WoundView"; that case falls to the else branch, so it is counted
        // as body while being written into the WoundView folder.
        string bucket = Bucket(sprite.name, fallback);
        if (bucket == "Head")
        {
            head++;
            if (WriteNew(species, bucket, sprite))
            {
                headWrote++;
            }
        }
        else
        {
            body++;
            if (WriteNew(species, bucket, sprite))
            {
                bodyWrote++;
            }
        }
    }

    // The bucket comes from the known name lists, then from words in the
    // name, and only then from the fallback.
    private static string Bucket(string name, string fallback)
    {
        // The known name sets take precedence over the word search, so a listed body sprite whose
        // name contains "head" still goes to Body.
        if (SkinImporter.HeadNames.Contains(name))
        {
            return "Head";
        }
        if (SkinImporter.BodyNames.Contains(name))
        {
            return "Body";
        }
        if (SkinImporter.WoundViewNames.Contains(name))
        {
            return "WoundView";
        }
        // Lowercasing first makes the word search ignore case; a name like "LeftEyeLid" contains
        // "eye" and lands in Head.
        string lower = name.ToLowerInvariant();
        // These are plain substring tests, so any name that merely contains one of the words, even
        // inside a longer word, is treated as a head part.
        if (lower.Contains("head") || lower.Contains("eye") || lower.Contains("mouth")
            || lower.Contains("nose") || lower.Contains("disfig"))
        {
            return "Head";
        }
        return fallback;
    }

    /// <summary>
    /// Used for face sprites, which always go to Head whatever their name.
    /// </summary>
    private static int WriteHead(int species, Sprite sprite, ref int found)
    {
        if (sprite == null)
        {
            return 0;
        }
        // Found counts every non-null sprite, including ones whose file already exists.
        found++;
        return WriteNew(species, "Head", sprite) ? 1 : 0;
    }

    /// <summary>
    /// Returns true only when a new file was written; a null sprite, an existing file, a failed
    /// encode or a failed write all return false.
    /// </summary>
    private static bool WriteNew(int species, string subfolder, Sprite sprite)
    {
        if (sprite == null || string.IsNullOrEmpty(sprite.name))
        {
            return false;
        }
        // This sprite is never exported.
        if (sprite.name == "experimentHead")
        {
            return false;
        }
        // The species number is passed unchanged to SpeciesRoot, which decides where that species'
        // files live.
        string path = Path.Combine(SpriteReplacerPlugin.SpeciesRoot(species), FolderName);
        path = Path.Combine(path, subfolder);
        path = Path.Combine(path, sprite.name + ".png");
        // The existence check comes before encoding, so existing files cost no texture read-back.
        if (File.Exists(path))
        {
            // Existing files are kept.
            return false;
        }
        byte[] png = Encode(sprite);
        if (png == null)
        {
            return false;
        }
        try
        {
            // GetDirectoryName strips the file name, leaving the subfolder to create.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, png);
            return true;
        }
        catch (System.Exception ex)
        {
            SpriteReplacerPlugin.Log.LogWarning("Could not export default sprite " + path + ": " + ex.Message);
            return false;
        }
    }

    // The texture may not be readable, so its pixels are copied through a
    // render target.
    private static byte[] Encode(Sprite sprite)
    {
        // These are declared outside the try block so the finally block can release whatever was
        // created before a failure.
        Texture2D backing = null;
        RenderTexture target = null;
        // The caller's active render target is saved so it can be put back afterwards.
        RenderTexture previous = RenderTexture.active;
        Texture2D whole = null;
        Texture2D cropped = null;
        try
        {
            backing = sprite.texture;
            if (backing == null)
            {
                return null;
            }
            // The temporary target matches the whole texture's size, with no depth buffer, 8 bits
            // per channel and sRGB conversion.
            target = RenderTexture.GetTemporary(backing.width, backing.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // Blit copies through the GPU, which works even when the texture is not readable on
            // the CPU.
            Graphics.Blit(backing, target);
            RenderTexture.active = target;
            whole = new Texture2D(backing.width, backing.height, TextureFormat.RGBA32, false);
            // ReadPixels copies from whichever render target is active, so the previous line has
            // to run first.
            whole.ReadPixels(new Rect(0f, 0f, backing.width, backing.height), 0, 0);
            whole.Apply();
            // Restored here as soon as the read is done; the finally block restores it again in
            // case an exception happens before this point.
            RenderTexture.active = previous;

            // The sprite is cut out of its sheet in whole pixels; a degenerate
            // or out of bounds rect falls back to the whole texture.
            Rect rect = sprite.packed ? sprite.textureRect : sprite.rect;
            // Packed sprites take their rect in the atlas from textureRect, others use rect; both
            // are in texture pixels, with y counted from the bottom.
            int x = Mathf.RoundToInt(rect.x);
            int y = Mathf.RoundToInt(rect.y);
            int width = Mathf.RoundToInt(rect.width);
            int height = Mathf.RoundToInt(rect.height);
            // Example: a 512x512 sheet with rect (64.4, 128, 32, 32) rounds to x=64, y=128 and
            // stays 32x32 after the check; a rect starting at x=500 with width 32 would overrun
            // 512 and export the full sheet instead.
            if (width <= 0 || height <= 0 || x < 0 || y < 0 ||
                x + width > backing.width || y + height > backing.height)
            {
                x = 0;
                y = 0;
                width = backing.width;
                height = backing.height;
            }
            Texture2D output = whole;
            // A rect that covers the full texture reuses the already-read copy instead of copying
            // the pixels again.
            if (width != backing.width || height != backing.height)
            {
                cropped = new Texture2D(width, height, TextureFormat.RGBA32, false);
                // GetPixels reads the block with its bottom-left corner at (x, y), which fits the
                // bottom-up coordinates of the sprite rect.
                cropped.SetPixels(whole.GetPixels(x, y, width, height));
                cropped.Apply();
                output = cropped;
            }
            // The PNG bytes are produced before the finally block destroys the textures, so the
            // returned array does not depend on them.
            return output.EncodeToPNG();
        }
        catch (System.Exception ex)
        {
            SpriteReplacerPlugin.Log.LogWarning("Could not read sprite '" + sprite.name + "': " + ex.Message);
            return null;
        }
        finally
        {
            // The release in this block runs on success, on an early return and on an exception
            // alike, so temporary targets do not pile up.
            RenderTexture.active = previous;
            if (target != null)
            {
                RenderTexture.ReleaseTemporary(target);
            }
            if (cropped != null)
            {
                // Object.Destroy is deferred until the end of the frame, which is enough because
                // the bytes are already encoded.
                UnityEngine.Object.Destroy(cropped);
            }
            if (whole != null)
            {
                UnityEngine.Object.Destroy(whole);
            }
        }
    }
}
