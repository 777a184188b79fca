/*
 * Loads the local player's skin for the active species from disk into the shared LoadedSprites map
 * and puts it on bodies. Awake binds the settings and patches, then loads the remembered slot;
 * Update ticks the multiplayer sync each frame. LoadActiveSlot reads skin.json when present, or
 * else PNG files, and fills the map, the left-facing twins and the coloured wound set. SelectSlot
 * and SyncSpeciesCache are the reload paths: each loads, re-skins the bodies, then destroys the
 * previous slot's PNG assets. Outside multiplayer the plugin binds bodies and parts itself; in
 * multiplayer it hands the map to MpBody.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using Casualties.Together;

/// <summary>The skin replacer's plugin: its settings, the active skin slot and its patches.</summary>
[BepInPlugin("spritereplacer", "Skin Replacer", "1.0.0")]
public partial class SpriteReplacerPlugin : BaseUnityPlugin
{
    internal static ManualLogSource Log;
    internal static Harmony harmony;

    /// <summary>
    /// Indexed by species number (0 to 2); SpeciesRoot and BackupRootFor map any other number to
    /// index 0.
    /// </summary>
    private static readonly string[] SpeciesFolders = { "Experiment", "Milky", "Dune" };

    /// <summary>The active slot's sprites for the active species, by sprite name (left-facing twins are linked in SkinFacing).</summary>
    internal static readonly Dictionary<string, Sprite> LoadedSprites = new Dictionary<string, Sprite>(StringComparer.Ordinal);
    /// <summary>The wound-view sprites of the active slot that carry colours of their own.</summary>
    internal static readonly HashSet<string> ColoredWoundSprites = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Textures and sprites that LoadPng created for the current slot, kept so they can be
    /// destroyed once the slot is replaced.
    /// </summary>
    private static readonly List<UnityEngine.Object> PngAssets = new List<UnityEngine.Object>();
    /// <summary>The previous slot's PNG sprites, destroyed once the bodies no longer show them.</summary>
    private static readonly List<UnityEngine.Object> RetiredAssets = new List<UnityEngine.Object>();

    /// <summary>
    /// These stay null until Awake binds them, and the properties below fall back to the same
    /// defaults the binds use.
    /// </summary>
    private static ConfigEntry<int> _backupCount;
    private static ConfigEntry<int> _maxSkinCacheMB;
    private static ConfigEntry<bool> _shareSkins;
    private static ConfigEntry<bool> _downloadSkins;

    internal static string SpritesPath => Path.Combine(Paths.PluginPath, "SpriteReplacer");
    /// <summary>
    /// A species outside 0 to 2 reads as Experiment, for example species 5 gives the "Experiment"
    /// folder.
    /// </summary>
    internal static string SpeciesRoot(int species) => Path.Combine(SpritesPath, SpeciesFolders[species < 0 || species > 2 ? 0 : species]);
    /// <summary>
    /// A negative species stands for ActiveSpecies; a species above 2 still reaches the Experiment
    /// folder through SpeciesRoot.
    /// </summary>
    internal static string SlotDirectory(string slot, int species) => Path.Combine(SpeciesRoot(species < 0 ? ActiveSpecies : species), slot);
    internal static string BackupRoot => Path.Combine(SpritesPath, "backups");
    internal static string BackupRootFor(int species) => Path.Combine(BackupRoot, SpeciesFolders[species < 0 || species > 2 ? 0 : species]);
    internal static int BackupCount => _backupCount == null ? 5 : _backupCount.Value;
    internal static int MaxSkinCacheMB => _maxSkinCacheMB == null ? 64 : _maxSkinCacheMB.Value;
    internal static bool ShareSkins => _shareSkins == null || _shareSkins.Value;
    internal static bool DownloadSkins => _downloadSkins == null || _downloadSkins.Value;

    /// <summary>The species of the local character (0 Experiment, 1 Milky, 2 Dune), whose slot is loaded.</summary>
    internal static int ActiveSpecies { get; private set; }
    /// <summary>The skin folder that the active species' row of the Skins settings holds.</summary>
    internal static string ActiveSlot => Together.SkinSettings.Folder(ActiveSpecies == 1 ? Together.SkinSettings.milkySkin
        : ActiveSpecies == 2 ? Together.SkinSettings.duneSkin : Together.SkinSettings.experimentSkin);

    /// <summary>
    /// Null and empty names count as the default slot too, and "Default" matches because the
    /// comparison ignores case.
    /// </summary>
    internal static bool IsDefaultSlotName(string slot)
    {
        return string.IsNullOrEmpty(slot) || string.Equals(slot, SlotFolders.Default, StringComparison.OrdinalIgnoreCase);
    }

    private void Awake()
    {
        Log = Logger;
        harmony = new Harmony("spritereplacer");
        _backupCount = Config.Bind("Skins", "BackupCount", 5, "Backups kept per slot when a skin is imported over another.");
        _shareSkins = Config.Bind("Multiplayer", "ShareSkins", true, "Send your skin to the other players.");
        _downloadSkins = Config.Bind("Multiplayer", "DownloadSkins", true, "Show the other players' skins.");
        _maxSkinCacheMB = Config.Bind("Multiplayer", "MaxSkinCacheMB", 64, "Disk space for the other players' skins, in MB.");
        // Changing a setting at runtime re-runs the matching sync step or prunes backups at once.
        _shareSkins.SettingChanged += (sender, args) => MpSkinSync.OnShareChanged();
        _downloadSkins.SettingChanged += (sender, args) => MpSkinSync.OnDownloadChanged();
        _backupCount.SettingChanged += (sender, args) => SkinImporter.PruneAllBackups();

        PatchLoader.Apply(harmony);
        KeybindRecovery.Apply();
        CoreLibIntegration.TryRegister();
        BuildInfo.Log(Log);
        // The skin settings must be loaded before LoadActiveSlot, because ActiveSlot reads the
        // species' row from them.
        Together.SkinSettings.EnsureLoaded();
        LoadActiveSlot();
        gameObject.AddComponent<SkinMenuUI>();
        Log.LogInfo("Skin Replacer patched the game.");
    }

    private void Update()
    {
        MpSkinSync.Tick();
        MpBody.Tick();
    }

    /// <summary>Loads the active slot's skin.json or PNGs into LoadedSprites; the default slot loads nothing.</summary>
    internal static void LoadActiveSlot()
    {
        LocalSkinLeft.Reset();
        LoadedSprites.Clear();
        ColoredWoundSprites.Clear();
        // The old assets are only retired here, because renderers may still show them;
        // ReleaseRetired destroys them after the bodies are re-skinned.
        RetiredAssets.AddRange(PngAssets);
        PngAssets.Clear();
        string slot = ActiveSlot;
        // On the default slot the map stays empty, which ApplyLocal treats as a reset to the
        // game's sprites.
        if (IsDefaultSlotName(slot)) return;
        string root = SlotDirectory(slot, ActiveSpecies);
        // A skin.json file takes precedence, and loose PNGs are read only when it is absent.
        if (SkinJsonFile.Exists(root))
        {
            Dictionary<string, Sprite> rights, lefts;
            HashSet<string> colored;
            string error;
            // A failed load returns with an empty map and no linking, so bodies fall back to the
            // game's sprites.
            if (!SkinJsonFile.TryLoad(root, ActiveSpecies, out rights, out lefts, out colored, out error))
            {
                Log.LogWarning("Could not load " + SkinJsonFile.SlotPath(root) + ": " + error);
                return;
            }
            foreach (KeyValuePair<string, Sprite> pair in rights) LoadedSprites[pair.Key] = pair.Value;
            foreach (KeyValuePair<string, Sprite> pair in lefts) LocalSkinLeft.Add(pair.Key, pair.Value);
            ColoredWoundSprites.UnionWith(colored);
        }
        else
        {
            // Only these three subfolders are scanned, in this order; a name found in two of them
            // keeps the later folder's sprite.
            foreach (string folder in new[] { "Body", "Head", "WoundView" })
            {
                string dir = Path.Combine(root, folder);
                if (!Directory.Exists(dir)) continue;
                foreach (string file in Directory.GetFiles(dir, "*.png"))
                {
                    string name = Path.GetFileNameWithoutExtension(file);
                    // Left-facing twins go to LocalSkinLeft, not into the map.
                    if (SkinJson.IsLeftName(name))
                    {
                        LocalSkinLeft.LoadFile(file, name);
                        continue;
                    }
                    Sprite sprite = LoadPng(file, name);
                    if (sprite == null) continue;
                    LoadedSprites[name] = sprite;
                    if (folder == "WoundView")
                    {
                        // A wound-view PNG that has colour pixels is recorded in
                        // ColoredWoundSprites.
                        SkinGrid grid = SkinJsonFile.GridFromPng(file);
                        if (grid != null && SkinJsonFile.HasColorPixels(grid)) ColoredWoundSprites.Add(name);
                    }
                }
            }
        }
        // Runs only after the map is complete, so that every right-facing sprite is present when
        // the left twins are linked.
        LocalSkinLeft.Link(LoadedSprites);
        Log.LogInfo("Loaded " + LoadedSprites.Count + " sprites from " + SlotFolders.DisplayName(slot) + " (" + SpeciesFolders[ActiveSpecies] + ").");
    }

    private static Sprite LoadPng(string file, string name)
    {
        // The 2×2 size is a placeholder: LoadImage resizes the texture to the PNG's size, and
        // point filtering keeps pixel edges sharp.
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        texture.filterMode = FilterMode.Point;
        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(file)))
        {
            UnityEngine.Object.Destroy(texture);
            Log.LogWarning("Could not decode sprite: " + file);
            return null;
        }
        // The pivot is centred at 8 pixels per unit, so a 32-pixel-wide PNG is 4 units wide.
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 8f);
        sprite.name = name;
        PngAssets.Add(texture);
        PngAssets.Add(sprite);
        return sprite;
    }

    /// <summary>
    /// Wears another slot: loads it and puts it on the local body. Refused while the host's skin lock holds the
    /// current skin.
    /// </summary>
    internal static bool SelectSlot(string slot)
    {
        // Skin slot names are normalised, so "3" and " slot3 " both become "slot3" and an unknown
        // name becomes null. A null name counts as default and then fails the null check.
        if (!IsDefaultSlotName(slot)) slot = SlotFolders.Normalize(slot);
        if (slot == null) return false;
        if (!SkinLock.CanChangeLocal)
        {
            Log.LogInfo("The host's skin lock keeps the current skin.");
            return false;
        }
        // Any default-style name is stored as "default", so an empty string is remembered as
        // "default".
        Together.SkinSettings.Remember(ActiveSpecies, IsDefaultSlotName(slot) ? SlotFolders.Default : slot);
        LoadActiveSlot();
        ApplyToLocalBodies();
        // The retired assets are released only after ApplyToLocalBodies has replaced them on the
        // bodies, and peers are told last.
        ReleaseRetired();
        MpSkinSync.OnLocalSkinChanged();
        return true;
    }

    /// <summary>Follows the local character's species: another species loads its own slot.</summary>
    internal static void SyncSpeciesCache()
    {
        // In multiplayer the species comes from MpBody; otherwise it comes from the camera's body;
        // -1 when neither exists.
        int species = MpBody.IsActive ? MpBody.LocalCharType
            : PlayerCamera.main != null && PlayerCamera.main.body != null ? PlayerCamera.main.body.charType : -1;
        // An unchanged species returns, so the slot is not reloaded every call.
        if (species < 0 || species > 2 || species == ActiveSpecies) return;
        ActiveSpecies = species;
        LoadActiveSlot();
        // In multiplayer this method does not re-skin bodies itself.
        if (!MpBody.IsActive) ApplyToLocalBodies();
        ReleaseRetired();
    }

    private static void ReleaseRetired()
    {
        foreach (UnityEngine.Object asset in RetiredAssets) UnityEngine.Object.Destroy(asset);
        RetiredAssets.Clear();
    }

    internal static void ApplyToLocalBodies()
    {
        if (MpBody.IsActive)
        {
            MpBody.ApplyLocalSkin(LoadedSprites);
            return;
        }
        // FindObjectsOfType returns only active bodies.
        foreach (Body body in UnityEngine.Object.FindObjectsOfType<Body>()) ApplyLocal(body);
    }

    /// <summary>Outside multiplayer: the whole body, its face and its wound view wear the loaded skin, or the game's sprites on the default slot.</summary>
    internal static void ApplyLocal(Body body)
    {
        if (body == null || !MpBody.CanApply(body)) return;
        // An empty map also covers a failed skin.json load, so such a body shows the game's
        // sprites.
        if (IsDefaultSlotName(ActiveSlot) || LoadedSprites.Count == 0)
        {
            MpBody.ResetBodyToStock(body);
            return;
        }
        BodySkinBinding binding = body.GetComponent<BodySkinBinding>();
        if (binding == null) binding = body.gameObject.AddComponent<BodySkinBinding>();
        binding.Bind(body, LoadedSprites, SlotFolders.DisplayName(ActiveSlot));
        // The face is looked for only on limb 0.
        FacialExpression face = body.limbs != null && body.limbs.Length > 0 && body.limbs[0] != null ? body.limbs[0].GetComponent<FacialExpression>() : null;
        if (face != null) SkinFace.ApplyReplacementToFace(face, LoadedSprites);
        WoundViewIntegration.RefreshForBody(body);
    }

    /// <summary>Outside multiplayer: one new part of a body (a limb, the tail) wears the loaded skin.</summary>
    internal static void ApplyToPart(Body body, SpriteRenderer renderer)
    {
        // Unlike ApplyLocal, an empty map or the default slot just returns here and does not reset
        // the part.
        if (renderer == null || LoadedSprites.Count == 0 || IsDefaultSlotName(ActiveSlot) || !MpBody.CanApply(body)) return;
        // Attach reuses an existing replacer. Apply keeps the shown sprite as the stock one and
        // reassigns it, so the setter patch swaps in the skin's sprite.
        SkinSpriteReplacer.Attach(renderer, LoadedSprites).Apply();
    }
}
