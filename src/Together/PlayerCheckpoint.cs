using System;
using System.Collections.Generic;
using System.IO;
using CasualtiesTogetherUtils;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Together;

// Per-player checkpoints. Each connected player gets their own save folder under mpsave/<persistentId>/ holding
// save.sv; mp_rules.json sits beside those folders.
public static class PlayerCheckpoint
{
    private const float Interval = 30f;

    private static float _wait;
    private static int _cursor;
    private static bool _writing;

    // Where each player folder's current occupant came from, so it can be restored without re-reading the file.
    // persistentId -> species, persistentId -> slot.
    private static readonly Dictionary<string, string> _species = new Dictionary<string, string>();
    private static readonly Dictionary<string, int> _speciesSlot = new Dictionary<string, int>();

    public static void Tick()
    {
        if (_writing) return;
        if (!Net.IsServer) return;
        if (!Util.IsWorldGenerated()) return;
        WorldGeneration world = WorldGeneration.world;
        if (world == null || world.generatingWorld) return;

        // Unscaled time, so the 30 second timer keeps running while the game is paused.
        _wait += Time.unscaledDeltaTime;
        if (_wait < Interval) return;
        _wait = 0f;

        List<ScavPlayer> players = new List<ScavPlayer>(ScavPlayer.BodyToPlayerDict.Values);
        if (players.Count == 0) return;
        // The player count can shrink between runs. Example: the cursor stands at 3 but there are
        // now 3 players, so it wraps to 0.
        if (_cursor >= players.Count) _cursor = 0;

        for (int i = 0; i < players.Count; i++)
        {
            int index = (_cursor + i) % players.Count;
            ScavPlayer plr = players[index];
            if (plr == null || plr.body == null) continue;

            // Players with no body are skipped without moving the cursor onto them. If every entry
            // is skipped, nothing is written this interval, because _wait has already been reset.
            _cursor = index + 1;               // advance past this one so the next 30s lands on someone else
            WriteOne(plr, false);

            // First addition writes mp_rules.json so a friend dropping in mid-level sees the right seed/game
            // version. No reason to rewrite it on every checkpoint after that.
            if (!File.Exists(Path.Combine(SavesystemPatch.mpsavefolder, "mp_rules.json")))
                WriteRules(true);
            // At most one player is written per interval.
            return;
        }
    }

    public static bool HasPlayerFile(ScavPlayer plr)
    {
        if (plr == null) return false;
        return File.Exists(Path.Combine(Folder(plr), "save.sv"));
    }

    // Where a player's current occupant came from. An empty species is unknown, in which case leave it alone.
    public static void RememberSpecies(string persistentId, string species, int slot)
    {
        if (string.IsNullOrEmpty(persistentId) || string.IsNullOrEmpty(species)) return;
        _species[persistentId] = species;
        _speciesSlot[persistentId] = slot;
        StampSpecies(Path.Combine(SavesystemPatch.mpsavefolder, persistentId), species, slot);
    }

    // Whatever we knew from a save another machine wrote is worthless once the host changes.
    internal static void OnHostTransferInstalled()
    {
        // Only the cache is cleared, so the next lookup reads the species back from the files.
        _species.Clear();
        _speciesSlot.Clear();
    }

    public static bool TryReadSpecies(string persistentId, out string species, out int slot)
    {
        species = null;
        slot = 0;
        if (string.IsNullOrEmpty(persistentId)) return false;

        // An empty cached species counts as unknown and falls through to the file.
        if (_species.TryGetValue(persistentId, out species) && !string.IsNullOrEmpty(species))
        {
            _speciesSlot.TryGetValue(persistentId, out slot);
            return true;
        }

        // A file hit is cached, so later reads skip the unzip and parse.
        if (!ReadSpeciesFile(Path.Combine(SavesystemPatch.mpsavefolder, persistentId), out species, out slot)) return false;
        _species[persistentId] = species;
        _speciesSlot[persistentId] = slot;
        return true;
    }

    // Which recipes this player had made, stored in the save as recipe indices.
    internal static void StampCrafted(string folder, List<int> crafted)
    {
        // A null list leaves the file untouched. An empty list writes an empty array, which a
        // later ReadCrafted applies as nothing made.
        if (crafted == null) return;
        string path = Path.Combine(folder, "save.sv");
        if (!File.Exists(path)) return;
        try
        {
            JObject root = JObject.Parse(SaveSystem.Unzip(File.ReadAllBytes(path)));
            JArray arr = new JArray();
            for (int i = 0; i < crafted.Count; i++) arr.Add(crafted[i]);
            root["craftedBefore"] = arr;
            File.WriteAllBytes(path, SaveSystem.Zip(root.ToString(Formatting.None)));
        }
        catch (Exception ex) { log.error("PlayerCheckpoint.StampCrafted\n" + ex); }
    }

    internal static void ReadCrafted(string folder)
    {
        if (!Net.IsServer) return;
        if (PlayerCamera.main == null || PlayerCamera.main.body == null) return;
        NetBody nb;
        // Only the body the camera currently points at is updated.
        if (!Util_MPExtensions.TryGetNetBody(PlayerCamera.main.body, out nb) || nb == null || !nb.IsPlayer) return;

        string path = Path.Combine(folder, "save.sv");
        if (!File.Exists(path)) return;

        JArray arr;
        try { arr = JObject.Parse(SaveSystem.Unzip(File.ReadAllBytes(path)))["craftedBefore"] as JArray; }
        catch (Exception ex) { log.error("PlayerCheckpoint.ReadCrafted\n" + ex); return; }
        if (arr == null) return;                            // a save from before this field existed

        // The reset happens only when the save has the field, so an older save leaves the current
        // markers as they are.
        nb.ResetMind();
        for (int i = 0; i < arr.Count; i++)
        {
            // Non-integer entries are ignored, and repeats are added once.
            if (arr[i]?.Type != JTokenType.Integer) continue;
            int idx = (int)arr[i];
            if (!nb.RecipesHasCrafterBefore.Contains(idx)) nb.RecipesHasCrafterBefore.Add(idx);
        }
        // Tell the owning client which recipes it has made.
        SendCrafted(nb);
    }

    // This machine's own recipe markers, from its own recorded list.
    internal static void ApplyLocalCraftMarkers()
    {
        if (!Net.IsServer || Recipes.recipes == null) return;
        if (!Util.TryGetLocalBody(out var body) || body == null) return;
        if (!Util_MPExtensions.TryGetNetBody(body, out var nb) || nb == null || nb.RecipesHasCrafterBefore == null) return;
        for (int i = 0; i < Recipes.recipes.Count; i++)
        {
            Recipe r = Recipes.recipes[i];
            if (r == null) continue;
            r.hasMadeBefore = nb.RecipesHasCrafterBefore.Contains(r.index);
        }
    }

    internal static void SendCrafted(NetBody nb)
    {
        // The host's own markers are set locally by ApplyLocalCraftMarkers, so no message goes to
        // it.
        if (!Net.IsServer || nb == null || !nb.IsPlayer || nb.plr == null || nb.plr.IsLocal) return;
        List<int> ids = nb.RecipesHasCrafterBefore;
        // A missing list sends a count of 0, which clears every marker on the client.
        int count = ids == null ? 0 : ids.Count;
        NetDataWriter writer = Net.CreateWriter(NetmsgId.CLIENT_CraftedBefore);
        writer.Put((ushort)count);
        for (int i = 0; i < count; i++) writer.Put(ids[i]);
        Net.Server_SendTo(DeliveryMethod.ReliableOrdered, writer, (knetid)nb.plr.playerId);
    }

    [ClientReceiver(NetmsgId.CLIENT_CraftedBefore, true)]
    private static void Client_CraftedBefore(knetid sender, NetDataReader reader)
    {
        reader.Get(out ushort count);
        HashSet<int> made = new HashSet<int>();
        // The whole payload is read before any early return.
        for (int i = 0; i < count; i++) { reader.Get(out int idx); made.Add(idx); }

        if (Recipes.recipes == null) return;    // too early
        for (int i = 0; i < Recipes.recipes.Count; i++)
        {
            Recipe r = Recipes.recipes[i];
            if (r == null) continue;
            // The received set replaces the client's markers: any recipe not listed becomes
            // not-made.
            r.hasMadeBefore = made.Contains(r.index);
        }

        PlayerCamera cam = PlayerCamera.main;
        if (cam != null && cam.craftingPanel != null && cam.craftingPanel.activeSelf) cam.RefreshRecipeList();
    }

    private static void StampSpecies(string folder, string species, int slot)
    {
        string path = Path.Combine(folder, "save.sv");
        if (!File.Exists(path)) return;

        try
        {
            JObject root = JObject.Parse(SaveSystem.Unzip(File.ReadAllBytes(path)));
            root["ggSpecies"] = species;
            root["ggSpeciesSlot"] = slot;
            File.WriteAllBytes(path, SaveSystem.Zip(root.ToString(Formatting.None)));
        }
        catch (Exception ex) { log.error("PlayerCheckpoint.StampSpecies\n" + ex); }
    }

    private static bool ReadSpeciesFile(string folder, out string species, out int slot)
    {
        species = null;
        slot = 0;
        string path = Path.Combine(folder, "save.sv");
        if (!File.Exists(path)) return false;
        try
        {
            JObject root = JObject.Parse(SaveSystem.Unzip(File.ReadAllBytes(path)));
            species = root.Value<string>("ggSpecies");
            // Missing slot reads as 0.
            slot = root.Value<int?>("ggSpeciesSlot") ?? 0;
            // A save with no species reports failure, even if it has a slot value.
            return !string.IsNullOrEmpty(species);
        }
        catch { return false; }
    }

    private static string Folder(ScavPlayer plr) => Path.Combine(SavesystemPatch.mpsavefolder, plr.GetPersistentId());

    // The host's own checkpoint is also copied to the top-level save.
    private static void CopyHostFlag(string folder)
    {
        string src = Path.Combine(folder, "save.sv");
        string dst = Path.Combine(SavesystemPatch.mpsavefolder, "save.sv");
        if (File.Exists(src)) File.Copy(src, dst, true);
    }

    // Stash the current depth into the per-player save so it can be read back on restore.
    private static void StoreCurrentBiome(string folder, int biomeDepth)
    {
        string path = Path.Combine(folder, "save.sv");
        // No try here. A missing or unreadable file throws into WriteOne's catch.
        JObject root = JObject.Parse(SaveSystem.Unzip(File.ReadAllBytes(path)));
        root["biome"] = biomeDepth;
        File.WriteAllBytes(path, SaveSystem.Zip(root.ToString(Formatting.None)));
    }

    // Writes mp_rules.json describing the session.
    public static void WriteRules(bool midlevel)
    {
        try
        {
            // SAVEID comes from index 2, so without at least three entries no file is written.
            if (WoundView.view == null || WoundView.view.cInfo == null || WoundView.view.cInfo.Length < 3) return;

            Directory.CreateDirectory(SavesystemPatch.mpsavefolder);
            Dictionary<string, object> rules = new Dictionary<string, object>
            {
                { "hello", "Multiplayer Mod created by Welbebex" },
                { "MPVERSION", Plugin.MOD_VERSION },
                { "GAMEVERSION", Application.version },
                { "SAVEID", WoundView.view.cInfo[2] },
                { "LEVEL", midlevel },
                { "RULES", Multiplayer.rules },
                { "MODIFIER", midlevel && WorldMP.GetLayerModifier() != null ? WorldMP.GetLayerModifier().modifierIndex : -1 },
                { "PLRPOS", new Dictionary<string, (float, float)>() },
            };
            string result = JsonConvert.SerializeObject(rules, Formatting.Indented);
            File.WriteAllText(Path.Combine(SavesystemPatch.mpsavefolder, "mp_rules.json"), result);
        }
        catch (Exception e) { log.error("PlayerCheckpoint.WriteRules\n" + e); }
    }

    // Capture for ONE player. Temporarily repoints savedatapathreplacement, restoring it on the way out so the
    // host's own pause-menu save still lands in mpsave/.
    public static void WriteOne(ScavPlayer plr, bool nextLayer)
    {
        if (SavesystemPatch.PreserveSave) return;
        // The rule SavePlayerState keeps the players' checkpoints (off while a host transfer resets the network).
        if (!Multiplayer.rules.SavePlayerState) return;
        // The _writing check stops a second write from starting while one is still running.
        if (_writing || plr == null || plr.body == null || PlayerCamera.main == null) return;
        // Server only; a client never saves through here.
        if (!Net.IsServer) return;

        _writing = true;
        string oldPath = SavesystemPatch.savedatapathreplacement;
        try
        {
            string folder = Folder(plr);
            Directory.CreateDirectory(folder);

            // What this folder currently holds, before the write below replaces it, so it can be put back.
            string species; int speciesSlot;
            // Cache first, then the file. A species set by RememberSpecies before any save existed
            // lives only in the cache.
            TryReadSpecies(plr.GetPersistentId(), out species, out speciesSlot);

            SavesystemPatch.savedatapathreplacement = folder;
            // Force this player's body to be included in the save.
            SaveSystem_SaveGame_MultiplayerPatch.WriteForced(plr.body);
            // For checkpoints store the actual depth so it is restored exactly. For the level-transition write
            // leave the save's own next-level value alone.
            if (!nextLayer && WorldGeneration.world != null)
                StoreCurrentBiome(folder, WorldGeneration.world.biomeDepth);
            // Re-stamped after the write, which replaced the file the species was read from.
            if (!string.IsNullOrEmpty(species)) StampSpecies(folder, species, speciesSlot);
            if (plr.IsLocal) CopyHostFlag(folder);
        }
        catch (Exception e) { log.error($"PlayerCheckpoint.WriteOne {plr}\n" + e); }
        finally
        {
            // Restored even when the write throws. Otherwise later saves would keep landing in
            // this player's folder.
            SavesystemPatch.savedatapathreplacement = oldPath;
            _writing = false;
        }
    }

    // Targeted restore: only this one player is loaded into their (already-spawned) body; everything else is preserved
    // so the rest of the group keeps playing.
    public static bool TryLoadBodyOnly(ScavPlayer plr)
    {
        if (SavesystemPatch.PreserveSave) return false;
        // Server only.
        if (!Net.IsServer) return false;
        if (plr == null || plr.body == null) return false;
        // A player's save is applied at most once. The flag is set only after a load that did not
        // throw.
        if (plr.ServerPlayerState != null && plr.ServerPlayerState.loaded_save) return false;

        string folder = Folder(plr);
        if (!File.Exists(Path.Combine(folder, "save.sv"))) return false;
        if (PlayerCamera.main == null) return false;

        // Capture the run state the load may overwrite, then put it all back once the body's loaded.
        WorldRunSnapshot snapshot = WorldRunSnapshot.Capture();
        // The load may move the body to where it was saved, so the live position is put back
        // afterwards.
        Vector3 livePos = plr.body.transform.position;

        string oldPath = SavesystemPatch.savedatapathreplacement;
        PlayerCamera cam = PlayerCamera.main;
        Body oldBody = cam.body;

        // Collect every item the load creates.
        BeginGearCapture();
        try
        {
            SavesystemPatch.savedatapathreplacement = folder;
            SaveSystem.loadedRun = true;
            SaveSystem_HasSave_MultiplayerPatch.force = true;
            // The load acts on the camera's body, so it is pointed at this player's body for the
            // duration. ReadCrafted also applies to whatever body the camera holds at that moment.
            cam.body = plr.body;
            SaveSystem_LoadGame_MultiplayerPatch.ForceLoad();

            EndGearCapture(plr);
            // Runs after the gear is seated, so the items are registered from where they now sit
            // on the body.
            RegisterBody(plr.body);
            plr.body.transform.position = livePos;

            // Mark the save as loaded so it isn't applied twice.
            if (plr.ServerPlayerState != null)
            {
                plr.ServerPlayerState.loaded_save = true;
                plr.ServerPlayerState.did_give_spawn_location_from_a_save = false;
            }
            return true;
        }
        catch (Exception e)
        {
            log.error($"PlayerCheckpoint.TryLoadBodyOnly {plr}\n" + e);
            return false;
        }
        finally
        {
            // On success this second call returns at once, because capture is already off and the
            // list is empty. It matters only when the load throws before the first call.
            EndGearCapture(plr);
            // Order matters. Restore puts back the run state and recipe flags captured before the
            // load. ApplyLocalCraftMarkers then re-derives this machine's own flags from its own
            // list, so they win over both the loaded player's and the snapshot's.
            snapshot.Restore();
            ApplyLocalCraftMarkers();
            SaveSystem_HasSave_MultiplayerPatch.force = false;
            SavesystemPatch.savedatapathreplacement = oldPath;
            cam.body = oldBody;
        }
    }

    public static void RegisterBody(Body body)
    {
        if (!Net.IsServer || body == null) return;
        foreach (Item item in body.GetAllItemsThorough())
        {
            if (item != null && NetObjectRegistry.ObjectShouldBeSynced(item.gameObject))
                NetObjectRegistry.Server_EnsureItemIsNetworkRegistered(item.gameObject);
        }
    }

    // Items created while a body's save is loading are collected per player and put back onto that body.
    private static readonly List<Item> _born = new List<Item>();
    /// <summary>
    /// Keyed by player id and kept until ForgetGear, so ReclaimGear can retry after the body
    /// exists. Items that Unity has destroyed read as null and are skipped.
    /// </summary>
    private static readonly Dictionary<ushort, List<Item>> _gear = new Dictionary<ushort, List<Item>>();

    internal static void BeginGearCapture() { _capture = true; _born.Clear(); }

    internal static void NoteGear(Item item)
    {
        if (!_capture || item == null) return;
        if (!_born.Contains(item)) _born.Add(item);
    }

    internal static void EndGearCapture(ScavPlayer plr)
    {
        if (!_capture && _born.Count == 0) return;
        _capture = false;
        // A missing player or id 0 discards what was caught rather than filing it under no one.
        if (plr == null) { _born.Clear(); return; }

        ushort id = (ushort)plr.playerId;
        if (id == 0) { _born.Clear(); return; }

        if (!_gear.TryGetValue(id, out List<Item> list)) { list = new List<Item>(); _gear[id] = list; }
        for (int i = 0; i < _born.Count; i++)
        {
            Item it = _born[i];
            if (it != null && !list.Contains(it)) list.Add(it);
        }
        _born.Clear();

        // Reclaim is idempotent, so ReclaimGear can run it again later.
        Reclaim(plr.body, list);
    }

    // Second chance to seat a player's loaded gear once their body exists.
    internal static void ReclaimGear(ushort playerId)
    {
        if (playerId == 0) return;
        if (!_gear.TryGetValue(playerId, out List<Item> list)) return;
        if (!ScavPlayer.TryGetPlayerFromClientId((knetid)playerId, out ScavPlayer plr) || plr == null) return;
        Reclaim(plr.body, list);
    }

    internal static void ForgetGear(ushort playerId) => _gear.Remove(playerId);

    // An item already in a seat on this body (slot, limb or container) stays exactly where it was.
    private static bool Seated(Item item, Body body)
    {
        Transform parent = item.transform.parent;
        if (parent == null) return false;
        // An item seated on a different body does not count and will be moved to this one. Only
        // the immediate parent is checked for a slot, limb or container.
        if (parent.GetComponentInParent<Body>() != body) return false;
        if (parent.GetComponent<InventorySlot>() != null) return true;
        if (parent.GetComponent<Limb>() != null) return true;
        return parent.GetComponent<Container>() != null;
    }

    private static void Reclaim(Body body, List<Item> list)
    {
        if (body == null || list == null) return;

        int moved = 0;
        for (int i = 0; i < list.Count; i++)
        {
            Item item = list[i];
            if (item == null || Seated(item, body)) continue;

            try
            {
                Transform before = item.transform.parent;
                // Seat always reports success, so the count is taken from whether the parent
                // actually changed.
                if (Seat(body, item) && item.transform.parent != before) moved++;
            }
            catch (Exception ex) { log.error($"PlayerCheckpoint.Reclaim {item}\n" + ex); }
        }

        if (moved > 0 && log.verbose)
            log.l($"load gear back on {body} x{moved}");
    }

    // Wear goes through the body's own method; otherwise a free slot, then a bag.
    private static bool Seat(Body body, Item item)
    {
        // Tried in order: wear, then an empty slot, then a bag. Seat never returns false.
        if (item.Stats != null && item.Stats.wearable && TryWear(body, item)) return true;
        if (TrySlot(body, item)) return true;
        if (TryBag(body, item)) return true;

        // Nowhere natural. Leave it on the body rather than asleep in the middle of the level.
        if (item.rb != null) item.rb.simulated = false;
        item.transform.SetParent(body.transform);
        item.transform.localPosition = Vector3.zero;
        return true;
    }

    private static bool TryWear(Body body, Item item)
    {
        Item worn = body.GetWearableBySlotID(item.Stats.wearSlotId);
        if (worn == item) return true;
        if (worn != null) return false;     // slot already taken; don't double up
        body.WearWearable(item);
        // Success is judged by where the item ended up, since WearWearable reports nothing.
        return item.transform.parent != null && item.transform.parent.GetComponent<Limb>() != null;
    }

    private static bool TrySlot(Body body, Item item)
    {
        if (body.slots == null) return false;
        bool holdable = item.Stats != null && item.Stats.onlyHoldInHands;
        for (int i = 0; i < body.slots.Length; i++)
        {
            InventorySlot slot = body.slots[i];
            // Occupied slots are skipped. Hands-only items go only into hand slots. Slots on a
            // limb that drop when unconscious are skipped when they cannot pick up.
            if (slot == null || body.HoldingItem(i)) continue;
            if (holdable && !slot.isHand) continue;
            if (slot.dropWhenUnconscious && slot.limb != null && !slot.canPickUp) continue;

            body.PickUpItem(item, i, true);
            if (item.transform.parent == slot.transform) return true;

            // Body.PickUpItem can refuse the slot; HeldSeat tries the same slot another way.
            HeldSeat.Seat(body, item, i);
            if (item.transform.parent == slot.transform) return true;
        }
        return false;
    }

    // A worn bag that already holds something isn't stuffed into another container.
    private static bool TryBag(Body body, Item item)
    {
        if (item.Stats != null && item.Stats.wearable && item.TryGetComponent<Container>(out Container bag) && bag.GetHoldingWeight() > 0f)
            return false;

        // Surface inventory is tried before worn items. The host == item check in TryBagList keeps
        // a bag out of itself.
        if (TryBagList(item, body.GetSurfaceInventoryItems())) return true;
        return TryBagList(item, body.GetAllWearables());
    }

    private static bool TryBagList(Item item, IEnumerable<Item> hosts)
    {
        if (hosts == null) return false;
        foreach (Item host in hosts)
        {
            if (host == null || host == item || host.container == null) continue;
            if (!host.container.CanHoldItem(item)) continue;

            // The item is moved onto the bag before the forced load.
            item.transform.position = host.transform.position;
            ItemSync.Container_ForceLoadItem(item, host.container);
            if (item.transform.parent == host.container.transform) return true;
        }
        return false;
    }

    private static bool _capture;

    // Level transition: write every live player, then refresh mp_rules.json.
    public static void WriteLayerTransition()
    {
        if (!Net.IsServer) return;
        foreach (ScavPlayer plr in ScavPlayer.BodyToPlayerDict.Values)
        {
            if (plr == null || plr.body == null) continue;
            WriteOne(plr, true);
        }
        WriteRules(false);
    }

    private struct WorldRunSnapshot
    {
        private bool hadWorld;
        private int biomeDepth;
        private int totalTraveled;
        private float lootRarity, trapRarity;
        private Dictionary<string, object> runSettings;
        private int caloriesConsumed;
        private float savedRunTime;
        private int[] woundInfo;
        /// <summary>
        /// Recipes are stored by position in the list. Restore puts back only the first min(old,
        /// new) entries, and null entries stay at their defaults.
        /// </summary>
        private (bool hasMadeBefore, int index)[] recipes;
        private int biomeOverride;
        private bool unchipped;

        internal static WorldRunSnapshot Capture()
        {
            WorldRunSnapshot s = new WorldRunSnapshot();
            var wg = WorldGeneration.world;
            if (wg != null)
            {
                s.hadWorld = true;
                s.biomeDepth = wg.biomeDepth;
                s.totalTraveled = wg.totalTraveled;
                s.lootRarity = wg.lootRarityMultiplier;
                s.trapRarity = wg.trapRarityMultiplier;
                s.biomeOverride = (int)wg.biomeOverride;
                s.unchipped = wg.unchippedMode;
                s.runSettings = WorldGeneration.runSettings;
            }
            var cam = PlayerCamera.main;
            if (cam != null) s.caloriesConsumed = cam.caloriesConsumed;
            s.savedRunTime = SaveSystem.savedRunTime;
            // Only the first four entries are kept, and only when there are at least four.
            if (WoundView.view != null && WoundView.view.cInfo != null && WoundView.view.cInfo.Length >= 4)
            {
                s.woundInfo = new int[4];
                Array.Copy(WoundView.view.cInfo, s.woundInfo, 4);
            }
            if (Recipes.recipes != null)
            {
                s.recipes = new (bool, int)[Recipes.recipes.Count];
                for (int i = 0; i < Recipes.recipes.Count; i++)
                {
                    Recipe r = Recipes.recipes[i];
                    if (r == null) continue;
                    s.recipes[i] = (r.hasMadeBefore, r.INT);
                }
            }
            return s;
        }

        internal void Restore()
        {
            var wg = WorldGeneration.world;
            if (hadWorld && wg != null)
            {
                wg.biomeDepth = biomeDepth;
                wg.totalTraveled = totalTraveled;
                wg.lootRarityMultiplier = lootRarity;
                wg.trapRarityMultiplier = trapRarity;
                wg.biomeOverride = (WorldGeneration.OverrideSceneType)biomeOverride;
                wg.unchippedMode = unchipped;
                if (runSettings != null) WorldGeneration.runSettings = runSettings;
            }
            var cam = PlayerCamera.main;
            if (cam != null) cam.caloriesConsumed = caloriesConsumed;
            SaveSystem.savedRunTime = savedRunTime;
            if (woundInfo != null && WoundView.view != null && WoundView.view.cInfo != null && WoundView.view.cInfo.Length >= 4)
                for (int i = 0; i < 4; i++) WoundView.view.cInfo[i] = woundInfo[i];
            if (recipes != null && Recipes.recipes != null)
            {
                int n = Math.Min(recipes.Length, Recipes.recipes.Count);
                for (int i = 0; i < n; i++)
                {
                    Recipe r = Recipes.recipes[i];
                    if (r == null) continue;
                    r.hasMadeBefore = recipes[i].hasMadeBefore;
                    r.INT = recipes[i].index;
                }
            }
        }
    }
}

[HarmonyPatch(typeof(Item), "Awake")]
static class Item_Awake_LoadGear
{
    static void Postfix(Item __instance) => PlayerCheckpoint.NoteGear(__instance);
}
