/*
 * Keeps crystal appearance and effect lists in step between host and clients using two byte
 * payloads per crystal. FILL carries flip, colors, light, heater and size values; SPECIALS carries
 * effect ids, each with a small state record. On the host, CapturePair serializes a live object,
 * Store files the bytes under both the sync id and a rounded position cell, and SendFill and
 * SendSpecials push them to all non-host clients or to one requesting client. On a client,
 * ReceiveState and ReceiveSpecials cache incoming bytes and call ApplyFill and ApplySpecials,
 * which defer by clearing their applied mark when the sync object does not exist yet;
 * ClientTryApplyOrRequest, the blank-resync tick and the loading-screen coroutine later retry from
 * the caches or send throttled requests. All of this shares static dictionaries and sets that
 * ClearLayerCaches empties at each worldgen finish, and ApplyingAuthority is raised only around
 * the writes that rebuild a crystal from host bytes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CasualtiesTogetherUtils;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Util = CasualtiesTogetherUtils.Util;

namespace Together;

/// <summary>
/// Crystal multiplayer sync with host-authoritative effect captures.
///
/// Overview:
/// 1. Host captures full crystal state from the live generated world (including
///    real effects read from CrystalBehaviour.effects).
/// 2. Payloads are stored by sync object AND by position key so a captured crystal
///    without SyncInfo can still be matched on the client.
/// 3. Full FILL uses exact bytes — no client RNG may change specials.
/// 4. Client only falls back to RNG for crystals the host never captured.
///
/// Local authority (existing world + WaitForHostWorldSend load screen):
/// host local-file own==MOD bag only; clients copy host-delivered own==CLIENT.
/// Client-created thrown crystals keep own==CLIENT (host never edits them).
/// Vanilla tier never bags; invalid/missing bag -> vanilla reroll.
/// </summary>
public static class CrystalAuthority
{
    // Payload flags
    private const byte FlagInert = 1 << 0;
    /// <summary>
    /// Bits of the FILL flags byte that follows the ushort id. CapturePair sets flip, heater,
    /// volume-light and special, and ApplyFill reads them back, including the inert bit.
    /// </summary>
    private const byte FlagFlip = 1 << 1;
    private const byte FlagHasHeater = 1 << 2;
    private const byte FlagVolumeLight = 1 << 3;
    private const byte FlagSpecial = 1 << 4;
    /// <summary>
    /// Used only in the per-effect state byte written by WriteEffectState and read by
    /// ApplyOneEffectState, where bits 0 and 1 hold activated and timerStarted; it never goes into
    /// the FILL flags byte.
    /// </summary>
    private const byte FlagGravityForce = 1 << 2;

    /// <summary>
    /// Keys into the object's AnyDataContainerComponent: SpecialKey holds a bool written by
    /// SetSpecial, while for GenDoneKey only its presence is checked by IsGenerationDone.
    /// </summary>
    private const string SpecialKey = "CrystalSpecial";
    private const string GenDoneKey = "CrystalGenDone";

    /// <summary>
    /// True while this instance reconstructs a host capture (FILL / SPECIALS
    /// / catch-up). CrystalMP's creative-lock gate checks this and lets the
    /// write through so object_updates / networkobject_updates don't race
    /// the capture and get overwritten mid-apply.
    /// </summary>
    public static bool ApplyingAuthority;

    /// <summary>
    /// Throttled blank/late-client scan. FILL is small - cheap enough that
    /// the host keeps one registry of every crystal and just re-sends payloads.
    /// </summary>
    private static float _nextBlankScanAt;
    /// <summary>
    /// Serves two purposes: the gap between blank scans, and the per-id wait MaybeRequestFill
    /// enforces before re-sending a FILL request.
    /// </summary>
    private const float BlankScanInterval = 2.5f;
    /// <summary>
    /// Upper bound on crystals that one blank scan resets and retries; crystals skipped as already
    /// complete do not count against it.
    /// </summary>
    private const int BlankScanBudget = 12;

    /// <summary>
    /// Parallel tables indexed by wire effect id, which is the position in
    /// CrystalBehaviour.possibleEffects. They are filled lazily by EnsureEffectMaps and not
    /// rebuilt, so both peers must enumerate that list in the same order for an id to mean the same
    /// effect.
    /// </summary>
    private static Func<CrystalEffect>[] _factories;
    private static Type[] _effectTypes;

    private static void Bug(string msg)
    {
    }

    /// <summary>
    /// Quantizes a position into a 0.1-unit cell and packs it into one long, with the x cell in the
    /// high 32 bits and the y cell as unsigned in the low 32. Example: (12.34, -5.06) gives cells
    /// 123 and -51, so the key is 123&lt;&lt;32 with low word 0xFFFFFFCD; positions that round to
    /// the same tenth on both axes share a key.
    /// </summary>
    public static long PosKey(Vector2 p)
    {
        // 0.1 unit cells — robust against float drift after network round-trip.
        int xi = Mathf.RoundToInt(p.x * 10f);
        int yi = Mathf.RoundToInt(p.y * 10f);
        unchecked
        {
            return ((long)xi << 32) ^ (uint)yi;
        }
    }

    /// <summary>
    /// A null object yields 0, the same key as the cell at the origin.
    /// </summary>
    public static long PosKeyOf(GameObject go)
    {
        if (go == null) return 0;
        return PosKey(go.transform.position);
    }

    /// <summary>
    /// Total PosEntry records across all position cells, read for the worldgen diagnostic string.
    /// </summary>
    private static int PosEntryCount()
    {
        int n = 0;
        foreach (KeyValuePair<long, List<PosEntry>> kv in _byPos)
        {
            if (kv.Value != null) n += kv.Value.Count;
        }
        return n;
    }

    /// <summary>
    /// Empties every capture cache, applied mark, request throttle and the pending-capture set, and
    /// resets the blank-scan timer. It then clears the delayed-effect arm broadcasts and the
    /// local-authority caches. Init runs it at each worldgen finish so keys from the previous world
    /// cannot bind to new objects.
    /// </summary>
    private static void ClearLayerCaches()
    {
        _byPos.Clear();
        _fillBySync.Clear();
        _specialsBySync.Clear();
        _fillApplied.Clear();
        _specialsApplied.Clear();
        _nextFillAt.Clear();
        _nextSpecialAt.Clear();
        _pendingCapture.Clear();
        _nextBlankScanAt = 0f;
        CrystalDelayedFx.ClearArmBroadcasts();
        CrystalLocalAuthority.ClearLayerCaches();
    }

    /// <summary>
    /// Local-file own=MOD crystal: mark FILL/SPECIALS stages as already handled so
    /// ClientResync / loading-screen sweeps never rebuild or request over our bag.
    /// The host stays a stable gatherer; changes flow into its local file.
    /// </summary>
    public static void MarkLocalAuthSatisfied(knetid syncId)
    {
        // Id 0 means the object has no sync id and is ignored. Adding the id to both applied sets
        // makes the applied checks in ClientTryApplyOrRequest pass, and dropping the throttle
        // entries discards any pending request timing.
        if (syncId.id == 0) return;
        _fillApplied.Add(syncId);
        _specialsApplied.Add(syncId);
        _nextFillAt.Remove(syncId);
        _nextSpecialAt.Remove(syncId);
    }

    /// <summary>
    /// Ensures the factory/type name tables exist before any id->effect mapping.
    /// </summary>
    public static void EnsureEffectMapsPublic()
    {
        EnsureEffectMaps();
    }

    /// <summary>
    /// Server entry point: map a wire id back to a freshly created effect instance.
    /// </summary>
    public static CrystalEffect CreateEffectById(int id)
    {
        // Returns null for ids outside the factory table or with a null factory; otherwise each
        // call builds a new instance through the same factory RebuildEffects uses.
        EnsureEffectMaps();
        if (id < 0 || _factories == null || id >= _factories.Length) return null;
        if (_factories[id] == null) return null;
        return _factories[id]();
    }

    // ------------------------------------------------------------------
    // Generic per-object data. Stored as an AnyDataContainerComponent.
    // ------------------------------------------------------------------
    public static void SetSpecial(GameObject go, bool special)
    {
        // Creates the data component on demand. Every caller in this class passes true, so once
        // set, the special mark stays.
        if (go == null) return;
        AnyDataContainerComponent data = go.GetOrAddComponent<AnyDataContainerComponent>();
        data.Set(SpecialKey, special);
    }

    public static bool IsSpecial(GameObject go)
    {
        // Reads the bool under SpecialKey; a missing component, a missing key or a non-bool value
        // all count as not special.
        if (go == null) return false;
        if (go.TryGetComponent(out AnyDataContainerComponent data) &&
            data.dict.TryGetValue(SpecialKey, out object o) &&
            o is bool b)
        {
            return b;
        }
        return false;
    }

    public static void MarkGenerationDone(GameObject go)
    {
        // Only the key's presence is read later, so the stored value itself is not consulted.
        if (go == null) return;
        go.GetOrAddComponent<AnyDataContainerComponent>().Set(GenDoneKey, true);
    }

    /// <summary>
    /// World is considered generated when either:
    /// - explicitly marked, or
    /// - local worldgen finished (LocalWorldIsGenerated) and this object has no
    ///   CrystalBehaviour.
    /// </summary>
    public static bool IsGenerationDone(GameObject go)
    {
        // With no object, the answer is the global worldgen flag. A marked object is done
        // regardless of that flag. An unmarked object with a CrystalBehaviour is never done here,
        // which keeps CapturePair waiting until effects are rolled or MarkGenerationDone runs.
        if (go == null) return SharedMain.LocalWorldIsGenerated;
        if (go.GetComponent<AnyDataContainerComponent>() is AnyDataContainerComponent data &&
            data.dict.ContainsKey(GenDoneKey))
        {
            return true;
        }
        return SharedMain.LocalWorldIsGenerated && !go.TryGetComponent<CrystalBehaviour>(out _);
    }

    /// <summary>
    /// Rewrites the payload's leading id. The reader skips the knetid at the front, a ushort of the
    /// new id is written, and the remaining bytes are copied after it unchanged. Payloads under 3
    /// bytes are returned as they are. Example: a FILL captured with id 0 before SyncInfo existed
    /// is re-headed with id 7, so ApplyFill looks up object 7.
    /// </summary>
    private static byte[] RemapSyncId(byte[] payload, knetid syncId)
    {
        if (payload == null || payload.Length < 3) return payload;
        NetDataReader reader = new NetDataReader(payload);
        reader.Get(out knetid _);
        int tail = reader.AvailableBytes;
        NetDataWriter w = new NetDataWriter();
        w.Put((ushort)syncId);
        byte[] head = w.CopyData();
        if (tail <= 0) return head;
        byte[] result = new byte[head.Length + tail];
        Buffer.BlockCopy(head, 0, result, 0, head.Length);
        Buffer.BlockCopy(reader.RawData, reader.Position, result, head.Length, tail);
        return result;
    }

    /// <summary>
    /// Reads the flags byte that follows the id and tests the special bit; fewer than 4 bytes, or a
    /// read failure, counts as not special.
    /// </summary>
    private static bool PayloadIsSpecial(byte[] fill)
    {
        if (fill == null || fill.Length < 4) return false;
        try
        {
            NetDataReader fr = new NetDataReader(fill);
            fr.Get(out knetid _);
            fr.Get(out byte flags);
            return (flags & FlagSpecial) != 0;
        }
        catch
        {
            return false;
        }
    }

    private static void Store(GameObject go, knetid syncId, byte[] fill, byte[] specials)
    {
        // Files the payloads under two keys: under the sync id, after re-heading them with that
        // id, and in the list for the object's position cell, so a later lookup succeeds with
        // either key. A null fill or specials argument leaves what is already stored untouched.
        if (go == null) return;
        long pos = PosKeyOf(go);

        if (syncId.id != 0)
        {
            if (fill != null)
            {
                fill = RemapSyncId(fill, syncId);
                _fillBySync[syncId] = fill;
            }
            if (specials != null)
            {
                specials = RemapSyncId(specials, syncId);
                _specialsBySync[syncId] = specials;
            }
        }

        // Cells are created lazily with room for two entries.
        if (!_byPos.TryGetValue(pos, out List<PosEntry> list) || list == null)
        {
            list = new List<PosEntry>(2);
            _byPos[pos] = list;
        }

        int idx = -1;
        // An entry already bound to this id is preferred.
        if (syncId.id != 0)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].syncId.id == syncId.id)
                {
                    idx = i;
                    break;
                }
            }
        }
        // Single unnamed entry at this cell — upgrade it in place (host capture before
        // ObjectUpdate rescues, or client receive before SyncInfo exists).
        if (idx < 0 && list.Count == 1 && syncId.id != 0)
            idx = 0;

        // Merging keeps the older bytes for any payload passed as null and adopts the new id only
        // when it is nonzero; the merged bytes are then mirrored into the by-sync maps. An id-0
        // store into a cell that already has one entry appends a second entry, since the adoption
        // rule above requires a nonzero id.
        if (idx >= 0)
        {
            PosEntry cur = list[idx];
            list[idx] = new PosEntry
            {
                syncId = syncId.id != 0 ? syncId : cur.syncId,
                fill = fill ?? cur.fill,
                specials = specials ?? cur.specials
            };
            if (list[idx].fill != null && syncId.id != 0) _fillBySync[syncId] = list[idx].fill;
            if (list[idx].specials != null && syncId.id != 0) _specialsBySync[syncId] = list[idx].specials;
            return;
        }

        // With no match, a new entry joins the cell; an id of 0 leaves it unbound.
        list.Add(new PosEntry { syncId = syncId, fill = fill, specials = specials });
    }

    private static bool TryFill(knetid syncId, long posKey, out byte[] fill)
    {
        // Lookup order: the exact by-sync cache, then an entry in the position cell bound to this
        // id, then a cell holding exactly one entry, which is treated as this object's unbound
        // capture. Anything shorter than 3 bytes counts as absent. Position hits are re-headed
        // with the requested id so ApplyFill resolves the right object.
        if (_fillBySync.TryGetValue(syncId, out fill) && fill != null && fill.Length >= 3)
            return true;

        fill = null;
        if (!_byPos.TryGetValue(posKey, out List<PosEntry> list) || list == null)
            return false;

        for (int i = 0; i < list.Count; i++)
        {
            if (list[i].syncId.id == syncId.id && list[i].fill != null && list[i].fill.Length >= 3)
            {
                fill = RemapSyncId(list[i].fill, syncId);
                return true;
            }
        }

        // Unbound capture at generated position — bind to this SyncInfo.
        if (list.Count == 1 && list[0].fill != null && list[0].fill.Length >= 3)
        {
            fill = RemapSyncId(list[0].fill, syncId);
            return true;
        }

        return false;
    }

    private static bool TrySpecials(knetid syncId, long posKey, out byte[] specials)
    {
        // Mirror of TryFill for SPECIALS payloads, with the same three-step lookup and the same
        // length rule.
        if (_specialsBySync.TryGetValue(syncId, out specials) && specials != null && specials.Length >= 3)
            return true;

        specials = null;
        if (!_byPos.TryGetValue(posKey, out List<PosEntry> list) || list == null)
            return false;

        for (int i = 0; i < list.Count; i++)
        {
            if (list[i].syncId.id == syncId.id && list[i].specials != null && list[i].specials.Length >= 3)
            {
                specials = RemapSyncId(list[i].specials, syncId);
                return true;
            }
        }

        if (list.Count == 1 && list[0].specials != null && list[0].specials.Length >= 3)
        {
            specials = RemapSyncId(list[0].specials, syncId);
            return true;
        }

        return false;
    }

    private static void EnsureEffectMaps()
    {
        // Runs once per process. Each factory is invoked one time only to learn the concrete type
        // it returns, which EffectIdOf and NeedsEffectRebuild compare against.
        if (_factories != null) return;

        List<(Func<CrystalEffect>, int)> effects = CrystalBehaviour.possibleEffects;
        _factories = new Func<CrystalEffect>[effects.Count];
        _effectTypes = new Type[effects.Count];
        for (int i = 0; i < effects.Count; i++)
        {
            _factories[i] = effects[i].Item1;
            _effectTypes[i] = effects[i].Item1().GetType();
        }
    }

    public static int EffectIdOf(CrystalEffect effect)
    {
        // Matches the exact runtime type, so the id is the first index whose factory produces that
        // type; a null effect or an unlisted type gives -1.
        if (effect == null) return -1;
        EnsureEffectMaps();
        Type t = effect.GetType();
        for (int i = 0; i < _effectTypes.Length; i++)
        {
            if (_effectTypes[i] == t) return i;
        }
        return -1;
    }

    public static List<CrystalEffect> GetEffects(CrystalBehaviour crystal)
    {
        // A null crystal gives null; otherwise the result is whatever the crystal's effects member
        // holds, which may itself be null, so callers null-check it.
        if (crystal == null) return null;
        return crystal.effects;
    }

    // ------------------------------------------------------------------
    // Host: capture
    // ------------------------------------------------------------------
    public static void HostCapture(GameObject go)
    {
        // Only the host captures. The sync id stays default (0) for objects not yet registered,
        // which produces an unbound position-cell entry that TryFill and TrySpecials can bind
        // later. A failed capture parks the object in the pending set for
        // HostFlushPendingCaptures, and a success removes it.
        if (!Net.IsServer || go == null) return;

        knetid syncId = default;
        if (NetObjectRegistry.TryGetSyncInfo(go, out SyncInfo si) && si != null)
            syncId = si.syncId;

        if (!CapturePair(go, syncId, out byte[] fill, out byte[] specials))
        {
            _pendingCapture.Add(go);
            return;
        }
        Store(go, syncId, fill, specials);
        _pendingCapture.Remove(go);

        Bug($"capture sync={syncId} special={PayloadIsSpecial(fill)} fillLen={fill?.Length ?? -1} specLen={specials?.Length ?? -1} pos={go.transform.position}");
    }

    /// <summary>
    /// Byte-compares a fresh capture against what's broadcast AND cached. A fresh
    /// capture is non-deterministic (base colors can differ back-to-back), so without
    /// this gate a crystal would re-broadcast FILL on that jitter every restash.
    /// </summary>
    internal static bool SameBytes(byte[] a, byte[] b)
    {
        if (object.ReferenceEquals(a, b)) return true;
        if (a == null || b == null || a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i]) return false;
        }
        return true;
    }

    public static void HostCaptureAndBroadcast(GameObject go)
    {
        if (!Net.IsServer || go == null) return;

        // A registered crystal is captured by the broadcast itself (capturing first would store the new bytes and leave
        // nothing "changed" to send).
        if (!NetObjectRegistry.TryGetSyncInfo(go, out SyncInfo si) || si == null) { HostCapture(go); return; }
        HostCaptureAndBroadcast(go, si);
    }

    public static void HostCaptureAndBroadcast(GameObject go, SyncInfo si)
    {
        // Crystals governed by the custom-structures authority are left alone entirely. The bag is
        // broadcast before any FILL/SPECIALS decision, so it goes out even when the checks below
        // return early.
        if (!Net.IsServer || go == null || si == null) return;
        if (CrystalLocalAuthority.HasCustomStructuresCrystalAuth(go)) return;
        CrystalLocalAuthority.HostCaptureAndBroadcastBag(go, si);

        if (!CapturePair(go, si.syncId, out byte[] fill, out byte[] specials))
        {
            // No payload yet — do not send that as a "clear". Only send once we have FILL.
            if (TryFill(si.syncId, PosKeyOf(go), out byte[] cachedFill))
            {
                fill = cachedFill;
                TrySpecials(si.syncId, PosKeyOf(go), out specials);
            }
            else
            {
                _pendingCapture.Add(go);
                return;
            }
        }

        // Skip when the recaptured full payload equals what we already broadcast and
        // what's cached. Byte-comparing the FLAGS byte alone isn't enough — a live
        // crystal's plain fields (base color, intensity) can shift between captures
        // while the flags stay identical.
        if (_fillBySync.TryGetValue(si.syncId, out byte[] storedFill) && SameBytes(storedFill, fill))
        {
            // When FILL is unchanged, a non-special crystal needs nothing more. A special one is
            // skipped only when its SPECIALS bytes are also unchanged, so an effect timer or flag
            // change still triggers a resend of both payloads.
            if (!PayloadIsSpecial(fill) ||
                (_specialsBySync.TryGetValue(si.syncId, out byte[] storedSpecs) && SameBytes(storedSpecs, specials)))
            {
                _pendingCapture.Remove(go);
                return;
            }
        }

        // Store runs before sending so the next comparison sees these bytes. SPECIALS follow FILL
        // and are sent only when FILL carries the special bit.
        Store(go, si.syncId, fill, specials);
        SendFill(fill, ServerMain.AllClientIdsExceptHost);
        if (PayloadIsSpecial(fill) && specials != null)
            SendSpecials(specials, ServerMain.AllClientIdsExceptHost);
        _pendingCapture.Remove(go);
    }

    /// <summary>
    /// Called from NetObjectRegistry after creating a crystal on the host.
    /// Captures the live world object before any client can race.
    /// </summary>
    public static void HostOnCrystalRegistered(GameObject go, SyncInfo si = null)
    {
        // Objects are accepted when they carry a CrystalBehaviour or pass the name test in
        // LooksLikeCrystal. The capture runs before the bag broadcast, and the SyncInfo is looked
        // up here when the caller did not pass one.
        if (!Net.IsServer || go == null) return;
        if (!go.TryGetComponent<CrystalBehaviour>(out _) && !LooksLikeCrystal(go)) return;

        HostCapture(go);
        si ??= NetObjectRegistry.TryGetSyncInfo(go, out SyncInfo found) ? found : null;
        CrystalLocalAuthority.HostCaptureAndBroadcastBag(go, si);
    }

    public static void HostFlushPendingCaptures()
    {
        if (!Net.IsServer || _pendingCapture.Count == 0) return;
        // The set is snapshotted and emptied first because HostCapture adds objects that still
        // cannot be captured back into it, and iterating a HashSet while it changes throws.
        // Destroyed objects compare equal to null in Unity and are dropped.
        List<GameObject> copy = new List<GameObject>(_pendingCapture);
        _pendingCapture.Clear();
        for (int i = 0; i < copy.Count; i++)
        {
            GameObject go = copy[i];
            if (go == null) continue;
            HostCapture(go);
        }
    }

    public static void ClientForceReapply(knetid syncId)
    {
        // Forgets that this id was applied and drops its request throttles, so the next
        // ClientTryApplyOrRequest applies from cache or requests at once. Cached payloads are
        // kept.
        _fillApplied.Remove(syncId);
        _specialsApplied.Remove(syncId);
        _nextFillAt.Remove(syncId);
        _nextSpecialAt.Remove(syncId);
    }

    public static void ClientResyncAllCrystals()
    {
        // Clears every applied mark and throttle, then walks all registered sync objects;
        // ClientTryApplyOrRequest itself filters out non-crystals and local-authority crystals.
        if (!Net.IsClient) return;
        _fillApplied.Clear();
        _specialsApplied.Clear();
        _nextFillAt.Clear();
        _nextSpecialAt.Clear();

        foreach (KeyValuePair<GameObject, SyncInfo> kv in NetObjectRegistry.SyncRegistry)
        {
            SyncInfo si = kv.Value;
            if (si == null) continue;
            ClientTryApplyOrRequest(si);
        }
    }

    // ------------------------------------------------------------------
    // Capture (host)
    // ------------------------------------------------------------------
    private static bool CapturePair(GameObject go, knetid syncId, out byte[] fill, out byte[] specials)
    {
        // Returns false, with both outputs null, while the object cannot yet be described. That
        // happens when it has no CrystalBehaviour and generation is not done, or when its
        // CrystalBehaviour still has an empty effects list before generation is done. Otherwise
        // FILL is always produced, and SPECIALS only when the crystal is special and has at least
        // one live effect. Special status is sticky: a crystal already marked special stays
        // special with an empty list, and the mark is written back to the object.
        fill = null;
        specials = null;
        if (go == null) return false;

        CrystalBehaviour crystal = null;
        go.TryGetComponent(out crystal);
        if (crystal == null && !IsGenerationDone(go))
            return false;

        List<CrystalEffect> effects = crystal != null ? GetEffects(crystal) : null;
        if (effects == null) effects = new List<CrystalEffect>();

        bool genDone = IsGenerationDone(go);
        if (crystal != null && effects.Count == 0 && !genDone)
            return false;

        bool special = effects.Count > 0;
        if (IsSpecial(go)) special = true;
        if (special) SetSpecial(go, true);

        // Sprite and light come from the crystal's references first and fall back to components on
        // the object, so building crystals without a CrystalBehaviour can still be captured.
        SpriteRenderer sr = crystal != null ? crystal.sprite : null;
        if (sr == null) sr = go.GetComponent<SpriteRenderer>();

        Light2D light = crystal != null ? crystal.light : null;
        if (light == null) light = go.GetComponent<Light2D>();

        byte flags = 0;
        if (go.transform.localScale.x < 0f) flags |= FlagFlip;

        if (special) flags |= FlagSpecial;

        // Defaults when parts are missing: a white sprite, a light color equal to the sprite
        // color, intensity 1, size 1 and radius 0. Volume is nonzero only when volumetric light is
        // on.
        Color32 spriteCol = sr != null ? (Color32)sr.color : (Color32)Color.white;
        Color32 lightCol = light != null ? (Color32)light.color : spriteCol;
        float intensity = light != null ? light.intensity : 1f;
        float volume = 0f;
        float falloff = 0f;

        if (light != null)
        {
            if (light.volumeIntensityEnabled)
            {
                flags |= FlagVolumeLight;
                volume = light.volumeIntensity;
            }
            falloff = light.falloffIntensity;
        }

        float heaterTemp = 0f;
        float heaterLerp = 0f;
        if (go.TryGetComponent<Heater>(out Heater heater))
        {
            flags |= FlagHasHeater;
            heaterTemp = heater.desiredTemp;
            heaterLerp = heater.tempLerpStrength;
        }

        float cSize = crystal != null ? crystal.crystalSize : 1f;
        float outerRadius = light != null ? light.pointLightOuterRadius : 0f;

        // FILL layout, which ApplyFill must read in the same order: ushort id, flags byte, sprite
        // RGB and alpha, light RGB and alpha, then seven floats (intensity, volume, falloff,
        // heater temperature, heater lerp, crystal size, outer radius).
        NetDataWriter w = new NetDataWriter();
        w.Put((ushort)syncId);
        w.Put(flags);
        w.Put((Color24)spriteCol);
        w.Put(spriteCol.a);
        w.Put((Color24)lightCol);
        w.Put(lightCol.a);
        w.Put(intensity);
        w.Put(volume);
        w.Put(falloff);
        w.Put(heaterTemp);
        w.Put(heaterLerp);
        w.Put(cSize);
        w.Put(outerRadius);
        fill = w.CopyData();

        // Non-special crystals, and special ones whose list is currently empty, produce no
        // SPECIALS and still count as captured.
        if (!special || effects.Count <= 0) return true;

        // SPECIALS layout: ushort id, a count byte, then per effect an id byte followed by the
        // float and flags byte from WriteEffectState. At most 16 effects are written; a crystal
        // with 20 writes count 16 and only its first 16 effects.
        NetDataWriter ew = new NetDataWriter();
        ew.Put((ushort)syncId);
        byte count = (byte)Mathf.Clamp(effects.Count, 0, 16);
        ew.Put(count);
        for (int i = 0; i < count; i++)
        {
            int id = EffectIdOf(effects[i]);
            ew.Put((byte)Mathf.Clamp(id, 0, 255));
            WriteEffectState(ew, effects[i]);
        }
        specials = ew.CopyData();
        return true;
    }

    private static void WriteEffectState(NetDataWriter writer, CrystalEffect effect)
    {
        // A null slot still writes a zero float and zero flags, so the record count written
        // earlier keeps matching the bytes.
        if (effect == null)
        {
            writer.Put(0f);
            writer.Put((byte)0);
            return;
        }
        // Fields are read by name through Harmony's Traverse, so an effect lacking a field leaves
        // the default. Gravity effects send only the sign of forceMult, as +1 or -1, and set the
        // gravity bit. Other effects send cooldown if present, else timer, else 0.
        Traverse effectTv = Traverse.Create(effect);
        float activeTimerOrCharge = 0f;
        byte flags = 0;
        if (effect is CrystalGravity)
        {
            Traverse forceTv = effectTv.Field("forceMult");
            float forceMult = forceTv.FieldExists() ? forceTv.GetValue<float>() : 1f;
            activeTimerOrCharge = forceMult >= 0f ? 1f : -1f;
            flags |= FlagGravityForce;
        }
        else
        {
            Traverse cooldownTv = effectTv.Field("cooldown");
            if (cooldownTv.FieldExists())
                activeTimerOrCharge = cooldownTv.GetValue<float>();
            else
            {
                Traverse timerTv = effectTv.Field("timer");
                if (timerTv.FieldExists()) activeTimerOrCharge = timerTv.GetValue<float>();
            }
        }

        // Bit 0 records activated and bit 1 records timerStarted; ApplyOneEffectState decodes the
        // same bits.
        Traverse activatedTv = effectTv.Field("activated");
        if (activatedTv.FieldExists() && activatedTv.GetValue<bool>()) flags |= 1 << 0;

        Traverse timerStartedTv = effectTv.Field("timerStarted");
        if (timerStartedTv.FieldExists() && timerStartedTv.GetValue<bool>()) flags |= 1 << 1;

        writer.Put(activeTimerOrCharge);
        writer.Put(flags);
    }

    private static void SendFill(byte[] fill, IReadOnlyList<knetid> who)
    {
        // Payloads under 3 bytes and empty recipient lists are dropped. The id and flags are
        // decoded here only for the diagnostic string.
        if (fill == null || fill.Length < 3 || who == null || who.Count == 0) return;
        NetDataReader dbg = new NetDataReader(fill);
        dbg.Get(out knetid s);
        dbg.Get(out byte fl);
        Bug($"send FILL sync={s} special={(fl & FlagSpecial) != 0} len={fill.Length} to={who.Count}");

        NetDataWriter nw = Net.CreateWriter(NetmsgId.CLIENT_CrystalState);
        // Length-prefixed so the receiver can take the payload back out with GetBytesWithLength.
        nw.PutBytesWithLength(fill);
        Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, nw, who);
    }

    private static void SendSpecials(byte[] specials, IReadOnlyList<knetid> who)
    {
        // Same guards and framing as SendFill, on the SPECIALS message id.
        if (specials == null || specials.Length < 3 || who == null || who.Count == 0) return;
        NetDataReader dbg = new NetDataReader(specials);
        dbg.Get(out knetid s);
        dbg.Get(out byte c);
        Bug($"send SPECIALS sync={s} effects={c} len={specials.Length} to={who.Count}");

        NetDataWriter nw = Net.CreateWriter(NetmsgId.CLIENT_CrystalSpecials);
        nw.PutBytesWithLength(specials);
        Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, nw, who);
    }

    public static void ServerSendTo(knetid syncId, IReadOnlyList<knetid> who)
    {
        // Sources in order: a fresh capture of the live object, stored before sending; the caches
        // by id and position when capture is not yet possible; or the by-id caches alone when the
        // id has no live object. The bag is sent before FILL even when no FILL is found, except
        // for objects rejected as non-crystals.
        byte[] fill = null;
        byte[] specials = null;

        if (NetObjectRegistry.TryGetSyncInfo(syncId, out SyncInfo si) && si.go != null)
        {
            bool looksLike = si.go.TryGetComponent<CrystalBehaviour>(out _);
            if (!looksLike && !LooksLikeCrystal(si.go))
            {
                Bug($"send skip sync={syncId} not a crystal");
                return;
            }

            if (CapturePair(si.go, syncId, out byte[] cFill, out byte[] cSpec))
            {
                Store(si.go, syncId, cFill, cSpec);
                fill = cFill;
                specials = cSpec;
            }
            else
            {
                TryFill(syncId, PosKeyOf(si.go), out fill);
                TrySpecials(syncId, PosKeyOf(si.go), out specials);
                // Game-loaded crystal not captured yet — re-capture on a later tick.
                if (looksLike && fill == null) _pendingCapture.Add(si.go);
            }
        }
        else
        {
            _fillBySync.TryGetValue(syncId, out fill);
            _specialsBySync.TryGetValue(syncId, out specials);
        }

        CrystalLocalAuthority.ServerSendBagTo(syncId, who);

        if (fill == null)
        {
            Bug($"send miss sync={syncId} no fill");
            return;
        }

        SendFill(fill, who);
        if (PayloadIsSpecial(fill) && specials != null)
            SendSpecials(specials, who);
    }

    public static bool LooksLikeCrystal(GameObject go)
    {
        // A CrystalBehaviour is enough; otherwise the BuildingEntity id must contain "crystal" in
        // any letter case.
        if (go == null) return false;
        if (go.TryGetComponent<CrystalBehaviour>(out _)) return true;
        return go.TryGetComponent(out BuildingEntity build) && build != null && build.id != null &&
               build.id.IndexOf("crystal", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // ------------------------------------------------------------------
    // Client: apply
    // ------------------------------------------------------------------
    public static void ClientTryApplyOrRequest(SyncInfo si)
    {
        // Returns early on a non-client, on a missing object, or on a crystal under local
        // authority, which is marked satisfied so later passes skip it; it also returns when a
        // cached bag was applied. An id with both stages applied, or with FILL applied and no
        // SPECIALS needed, is finished. Objects with no CrystalBehaviour, no cached FILL and no
        // crystal-like name are ignored.
        if (!Net.IsClient || si == null || si.go == null) return;
        if (CrystalLocalAuthority.IsLocalAuth(si.go) || CrystalLocalAuthority.BagApplied(si.syncId))
        {
            MarkLocalAuthSatisfied(si.syncId);
            return;
        }
        if (CrystalLocalAuthority.TryApplyCachedBag(si)) return;

        if (_fillApplied.Contains(si.syncId))
        {
            if (!NeedsSpecials(si) || _specialsApplied.Contains(si.syncId))
                return;
        }

        if (!si.go.TryGetComponent<CrystalBehaviour>(out _) &&
            !_fillBySync.ContainsKey(si.syncId) &&
            !LooksLikeCrystal(si.go))
        {
            return;
        }

        // Never bake RNG during the world stream — that is what made multiplayer
        // crystals spawn unstable/special. Host FILL is authoritative.
        if (!SharedMain.LocalWorldIsGenerated)
            return;

        // Request the local authority bag if it isn't cached yet.
        if (!CrystalLocalAuthority.TryGetBag(si.syncId, out _))
            CrystalLocalAuthority.MaybeRequestBag(si.syncId);

        // Host: prevent RNG generation — always reconstruct from capture.
        if (Net.IsServer && si.go.TryGetComponent<CrystalBehaviour>(out CrystalBehaviour hostCrystal))
        {
            // On a process that is both server and client, a crystal with live effects is marked
            // fully applied and its use component enabled; no payload is applied over it.
            List<CrystalEffect> served = GetEffects(hostCrystal);
            if (served != null && served.Count > 0)
            {
                if (si.go.TryGetComponent<UsableObject>(out UsableObject servedUse) && servedUse != null)
                    servedUse.enabled = true;
                _fillApplied.Add(si.syncId);
                _specialsApplied.Add(si.syncId);
                return;
            }
        }
        else if (Net.IsServer && IsGenerationDone(si.go))
        {
            // A server-side object with no CrystalBehaviour, once generation is done, only needs
            // FILL marked.
            _fillApplied.Add(si.syncId);
            return;
        }

        if (si.go.TryGetComponent(out CrystalBehaviour crystal))
        {
            // Guarantees a non-null effects list, and disables interaction on non-special crystals
            // before any payload arrives.
            EnsureClientEffectsList(crystal);
            if (!IsSpecial(si.go) && si.go.TryGetComponent(out UsableObject use))
                use.enabled = false;
        }

        // FILL is applied from cache or requested. With no FILL the method stops here, since
        // SPECIALS are only tried after FILL is in place.
        long posKey = PosKeyOf(si.go);

        if (!_fillApplied.Contains(si.syncId))
        {
            if (TryFill(si.syncId, posKey, out byte[] fill))
                ApplyFill(fill);
            else
            {
                MaybeRequestFill(si.syncId);
                return;
            }
        }

        if (NeedsSpecials(si) && !_specialsApplied.Contains(si.syncId))
        {
            // A SPECIALS payload with a zero count is not applied. ApplySpecials adds the id to
            // the applied set only on success, so a failure or an absent payload falls through to
            // a throttled request.
            if (TrySpecials(si.syncId, posKey, out byte[] spec) && SpecialsHaveEffects(spec))
                ApplySpecials(spec);
            if (!_specialsApplied.Contains(si.syncId))
                MaybeRequestSpecials(si.syncId);
        }
    }

    private static bool SpecialsHaveEffects(byte[] specials)
    {
        // True only for a well-formed payload whose count byte, after the id, is above zero.
        if (specials == null || specials.Length < 4) return false;
        try
        {
            NetDataReader sr = new NetDataReader(specials);
            sr.Get(out knetid _);
            sr.Get(out byte count);
            return count > 0;
        }
        catch
        {
            return false;
        }
    }

    private static bool NeedsSpecials(SyncInfo si)
    {
        // A special object needs SPECIALS until its CrystalBehaviour holds at least one effect; a
        // special object without a CrystalBehaviour always needs them.
        if (si == null || si.go == null) return false;
        if (IsSpecial(si.go))
        {
            if (si.go.TryGetComponent<CrystalBehaviour>(out CrystalBehaviour crystal))
            {
                List<CrystalEffect> effects = GetEffects(crystal);
                return effects == null || effects.Count == 0;
            }
            return true;
        }

        // FILL can set special flag before SPECIALS arrives.
        if (_fillBySync.TryGetValue(si.syncId, out byte[] fill) && PayloadIsSpecial(fill))
            return true;

        return false;
    }

    private static void MaybeRequestFill(knetid syncId)
    {
        // Allows at most one request per id per BlankScanInterval of unscaled time, which
        // timeScale does not affect. Example: a request at t=10.0 blocks further requests for that
        // id until t=12.5.
        float now = Time.unscaledTime;
        if (_nextFillAt.TryGetValue(syncId, out float next) && now < next) return;
        _nextFillAt[syncId] = now + BlankScanInterval;
        Bug($"req FILL sync={syncId}");
        NetDataWriter nw = Net.CreateWriter(NetmsgId.SERVER_RequestCrystalState);
        nw.Put((ushort)syncId);
        Net.Client_Send(DeliveryMethod.ReliableOrdered, nw);
    }

    private static void MaybeRequestSpecials(knetid syncId)
    {
        // Same pattern with a 1 s window; this is the retry pace that ApplySpecials' empty-result
        // path depends on.
        float now = Time.unscaledTime;
        if (_nextSpecialAt.TryGetValue(syncId, out float next) && now < next) return;
        _nextSpecialAt[syncId] = now + 1f;
        Bug($"req SPECIALS sync={syncId}");
        NetDataWriter nw = Net.CreateWriter(NetmsgId.SERVER_RequestCrystalSpecials);
        nw.Put((ushort)syncId);
        Net.Client_Send(DeliveryMethod.ReliableOrdered, nw);
    }

    private static bool IsNearWhite(Color32 c)
    {
        // All three color channels at 245 or more count as near white, and alpha is ignored;
        // (250,250,250) is near white, (250,250,200) is not. The blank scan treats such a sprite
        // as a FILL that has not landed.
        return c.r >= 245 && c.g >= 245 && c.b >= 245;
    }

    /// <summary>
    /// Retry SPECIALS for special crystals until non-blank. Cheap — no FILL requests.
    /// </summary>
    private static void TickSpecialRetries()
    {
        // Runs on pure clients only. Every call walks all registered objects, but actual requests
        // stay limited by MaybeRequestSpecials' 1 s window.
        if (Net.IsServer) return;
        foreach (KeyValuePair<GameObject, SyncInfo> kv in NetObjectRegistry.SyncRegistry)
        {
            SyncInfo si = kv.Value;
            if (si == null || si.go == null) continue;
            if (_specialsApplied.Contains(si.syncId)) continue;
            if (!NeedsSpecials(si)) continue;
            ClientTryApplyOrRequest(si);
        }
    }

    public static void ClientTickBlankResync()
    {
        // Requires a running client with a generated world. Special retries run on every call; the
        // broader scan below runs at most once per BlankScanInterval and retries at most
        // BlankScanBudget crystals.
        if (!Net.IsClient || !Net.IsRunning || !SharedMain.LocalWorldIsGenerated) return;

        TickSpecialRetries();

        float now = Time.unscaledTime;
        if (now < _nextBlankScanAt) return;
        _nextBlankScanAt = now + BlankScanInterval;

        int touched = 0;
        foreach (KeyValuePair<GameObject, SyncInfo> kv in NetObjectRegistry.SyncRegistry)
        {
            if (touched >= BlankScanBudget) break;
            SyncInfo si = kv.Value;
            if (si == null || si.go == null) continue;
            if (!si.go.TryGetComponent<CrystalBehaviour>(out _) && !LooksLikeCrystal(si.go))
                continue;

            // A crystal is blank when FILL was never applied, or when it was applied but the
            // sprite is still near white.
            bool blank = !_fillApplied.Contains(si.syncId);
            if (!blank && si.go.TryGetComponent(out CrystalBehaviour sc))
            {
                SpriteRenderer sr = sc.sprite != null ? sc.sprite : si.go.GetComponent<SpriteRenderer>();
                if (sr != null && IsNearWhite(sr.color)) blank = true;
            }

            bool needSpec = NeedsSpecials(si) && !_specialsApplied.Contains(si.syncId);
            if (!blank && !needSpec) continue;

            // Blank crystals lose their applied mark and FILL throttle so the retry can reapply or
            // request immediately; crystals with pending SPECIALS lose only their SPECIALS
            // throttle.
            if (blank)
            {
                _fillApplied.Remove(si.syncId);
                _nextFillAt.Remove(si.syncId);
            }
            if (needSpec)
                _nextSpecialAt.Remove(si.syncId);

            ClientTryApplyOrRequest(si);
            touched++;
        }
        if (touched > 0) Bug($"blank-resync touched={touched}");
    }

    public static void EnsureClientEffectsList(CrystalBehaviour crystal)
    {
        // Makes sure the list exists, so GetEffects callers see an empty list rather than null.
        if (crystal == null) return;
        if (crystal.effects == null)
            crystal.effects = new List<CrystalEffect>();
    }

    public static void ReceiveState(NetDataReader reader)
    {
        // Payloads under 3 bytes are discarded. The raw bytes are cached by their embedded id
        // first, so a FILL that arrives before its object exists is found later by TryFill. The
        // applied mark and throttle are then cleared so this FILL counts as new.
        byte[] payload = reader.GetBytesWithLength();
        if (payload == null || payload.Length < 3)
        {
            Bug($"recv FILL bad len={(payload == null ? -1 : payload.Length)}");
            return;
        }

        NetDataReader r = new NetDataReader(payload);
        r.Get(out knetid syncId);
        r.Get(out byte flags);
        Bug($"recv FILL sync={syncId} special={(flags & FlagSpecial) != 0} len={payload.Length}");

        _fillBySync[syncId] = payload;
        if (NetObjectRegistry.TryGetSyncInfo(syncId, out SyncInfo fillSi) && fillSi != null && fillSi.go != null)
            Store(fillSi.go, syncId, payload, null);
        _nextFillAt.Remove(syncId);
        _fillApplied.Remove(syncId);
        ApplyFill(payload);
    }

    public static void ReceiveSpecials(NetDataReader reader)
    {
        // Same flow as ReceiveState, but receiving SPECIALS also marks the object special, so
        // NeedsSpecials keeps asking until effects are present.
        byte[] payload = reader.GetBytesWithLength();
        if (payload == null || payload.Length < 3)
        {
            Bug($"recv SPECIALS bad len={(payload == null ? -1 : payload.Length)}");
            return;
        }

        NetDataReader r = new NetDataReader(payload);
        r.Get(out knetid syncId);
        r.Get(out byte count);
        Bug($"recv SPECIALS sync={syncId} effects={count} len={payload.Length}");

        _specialsBySync[syncId] = payload;
        if (NetObjectRegistry.TryGetSyncInfo(syncId, out SyncInfo specSi) && specSi != null && specSi.go != null)
        {
            SetSpecial(specSi.go, true);
            Store(specSi.go, syncId, null, payload);
        }
        _nextSpecialAt.Remove(syncId);
        _specialsApplied.Remove(syncId);
        ApplySpecials(payload);
    }

    private static void ApplyFill(byte[] payload)
    {
        // Without a live object the apply is deferred: the applied mark is removed and the bytes
        // stay cached for a later ClientTryApplyOrRequest.
        NetDataReader reader = new NetDataReader(payload);
        reader.Get(out knetid syncId);
        if (!NetObjectRegistry.TryGetSyncInfo(syncId, out SyncInfo si) || si.go == null)
        {
            _fillApplied.Remove(syncId);
            Bug($"apply FILL deferred sync={syncId} (no SyncInfo yet)");
            return;
        }

        reader.Get(out byte flags);
        GameObject go = si.go;

        // An inert marker without a full state body is ignored.
        if ((flags & FlagInert) != 0 && reader.AvailableBytes < 8)
        {
            Bug($"apply FILL inert-stub ignored sync={syncId}");
            return;
        }

        bool isSpecialFlag = (flags & FlagSpecial) != 0;

        if (isSpecialFlag)
            SetSpecial(go, true);

        // Do NOT early-return when CrystalBehaviour is missing.
        // Clients must create one when needed for special crystals.
        if (!go.TryGetComponent(out CrystalBehaviour crystal))
        {
            if (!isSpecialFlag)
            {
                // Vanilla / cosmetic (no live effects). Still apply sprite+light+flip,
                // without adding a CrystalBehaviour.
                reader.Get(out Color24 spriteColor);
                reader.Get(out byte spriteAlpha);
                reader.Get(out Color24 lightColor);
                reader.Get(out byte lightAlpha);
                reader.Get(out float lightIntensity);
                // Only the first five fields are read on this path; the remaining floats stay
                // unread in the buffer.
                SpriteRenderer sr = go.GetComponent<SpriteRenderer>();
                Light2D light = go.GetComponent<Light2D>();
                if (sr != null)
                {
                    Color32 sc = (Color32)spriteColor;
                    sc.a = spriteAlpha;
                    sr.color = sc;
                }
                if (light != null)
                {
                    Color32 lc = (Color32)lightColor;
                    lc.a = lightAlpha;
                    light.color = lc;
                    light.intensity = lightIntensity;
                }
                // The flip keeps the current x-scale magnitude and only sets its sign, treating a
                // magnitude under 0.001 as 1. Example: x scale 0.8 with the flip bit becomes -0.8,
                // and 0.0005 becomes -1.
                Vector3 vs = go.transform.localScale;
                float vx = Mathf.Abs(vs.x) < 0.001f ? 1f : Mathf.Abs(vs.x);
                vs.x = (flags & FlagFlip) != 0 ? -vx : vx;
                go.transform.localScale = vs;
                _fillApplied.Add(syncId);
                Bug($"apply FILL decorative sync={syncId} no CB");
                return;
            }

            // A special payload on an object without a CrystalBehaviour: one is added and wired to
            // the object's sprite, light and building, with an effects list and a UsableObject, so
            // ApplySpecials can rebuild effects on it.
            crystal = go.AddComponent<CrystalBehaviour>();
            if (crystal == null) return;
            if (crystal.sprite == null) crystal.sprite = go.GetComponent<SpriteRenderer>();
            if (crystal.light == null) crystal.light = go.GetComponent<Light2D>();
            if (crystal.build == null) crystal.build = go.GetComponent<BuildingEntity>();
            EnsureClientEffectsList(crystal);

            if (!go.TryGetComponent<UsableObject>(out _))
                go.AddComponent<UsableObject>();
        }

        reader.Get(out Color24 spriteRgb);
        reader.Get(out byte sa);
        reader.Get(out Color24 lightRgb);
        reader.Get(out byte la);
        reader.Get(out float intensity);
        reader.Get(out float volume);
        reader.Get(out float falloff);
        reader.Get(out float heaterTemp);
        reader.Get(out float heaterLerp);
        reader.Get(out float cSize);
        reader.Get(out float outerRadius);

        crystal.crystalSize = cSize;

        Vector3 scale = go.transform.localScale;
        float mag = Mathf.Abs(scale.x) < 0.001f ? 1f : Mathf.Abs(scale.x);
        scale.x = (flags & FlagFlip) != 0 ? -mag : mag;
        go.transform.localScale = scale;

        // ApplyingAuthority is held only during the color and heater writes, and the finally
        // resets it even if one of them throws.
        ApplyingAuthority = true;
        try
        {
            Color32 spriteCol = (Color32)spriteRgb;
            spriteCol.a = sa;
            Color32 lightCol = (Color32)lightRgb;
            lightCol.a = la;
            ApplyExactColor(crystal, spriteCol, lightCol, intensity, (flags & FlagVolumeLight) != 0,
                volume, falloff, outerRadius);

            // A heater is created when the host had one and given the host's target temperature
            // and lerp strength, plus the multiplayer heater component if it is missing.
            if ((flags & FlagHasHeater) != 0)
            {
                Heater heater = go.GetComponent<Heater>();
                if (heater == null) heater = go.AddComponent<Heater>();
                heater.desiredTemp = heaterTemp;
                heater.tempLerpStrength = heaterLerp;
                if (go.GetComponent<HeaterMultiplayerRewrite>() == null)
                    go.GetOrAddComponent<HeaterMultiplayerRewrite>();
            }
        }
        finally
        {
            ApplyingAuthority = false;
        }

        // A non-special FILL leaves no CrystalBehaviour or UsableObject behind. Unity destroys
        // them at the end of the frame, after the values above have been written.
        if (!isSpecialFlag)
        {
            if (go.TryGetComponent(out UsableObject use))
                UnityEngine.Object.Destroy(use);
            UnityEngine.Object.Destroy(crystal);
        }
        else if (go.TryGetComponent(out UsableObject enableUse) && enableUse != null)
        {
            enableUse.enabled = true;
        }

        // The payload is recorded under both keys; non-special crystals are then handed to local
        // authority and marked satisfied there.
        Store(go, syncId, payload, null);
        _fillApplied.Add(syncId);
        Bug($"apply FILL ok sync={syncId} special={isSpecialFlag} size={cSize}");

        if (!isSpecialFlag)
        {
            CrystalLocalAuthority.MarkLocal(go);
            CrystalLocalAuthority.MarkAuthoritySatisfied(syncId);
        }

        // A special FILL chains into SPECIALS: cached bytes are applied immediately, and otherwise
        // a pure client requests them.
        if (isSpecialFlag && !_specialsApplied.Contains(syncId))
        {
            if (TrySpecials(syncId, PosKeyOf(go), out byte[] stored))
            {
                ApplySpecials(stored);
            }
            else if (!Net.IsServer)
            {
                MaybeRequestSpecials(syncId);
            }
        }
    }

    private static void ApplySpecials(byte[] payload)
    {
        // All records are read before the object is touched. With no live object the apply is
        // deferred by clearing the applied mark, and the cached bytes remain for a retry.
        NetDataReader reader = new NetDataReader(payload);
        reader.Get(out knetid syncId);
        if (!NetObjectRegistry.TryGetSyncInfo(syncId, out SyncInfo si) || si.go == null)
        {
            _specialsApplied.Remove(syncId);
            Bug($"apply SPECIALS deferred sync={syncId}");
            return;
        }

        reader.Get(out byte count);
        // The arrays are sized by the count byte; each record is an id byte, a float and a flags
        // byte, matching CapturePair's SPECIALS layout.
        byte[] effectIds = new byte[count];
        (float, byte)[] effectStates = new (float, byte)[count];
        for (int i = 0; i < count; i++)
        {
            reader.Get(out effectIds[i]);
            reader.Get(out effectStates[i].Item1);
            reader.Get(out effectStates[i].Item2);
        }

        GameObject go = si.go;
        SetSpecial(go, true);

        // Creates and wires a CrystalBehaviour the same way ApplyFill does when none exists.
        if (!go.TryGetComponent(out CrystalBehaviour crystal))
        {
            crystal = go.AddComponent<CrystalBehaviour>();
            if (crystal.sprite == null) crystal.sprite = go.GetComponent<SpriteRenderer>();
            if (crystal.light == null) crystal.light = go.GetComponent<Light2D>();
            if (crystal.build == null) crystal.build = go.GetComponent<BuildingEntity>();
            EnsureClientEffectsList(crystal);
            if (!go.TryGetComponent<UsableObject>(out _))
                go.AddComponent<UsableObject>();
        }

        ApplyingAuthority = true;
        try
        {
            RebuildEffects(crystal, effectIds, effectStates);
        }
        finally
        {
            ApplyingAuthority = false;
        }

        // An empty result, from a zero count or from ids outside the table, leaves the id
        // unapplied, so NeedsSpecials and the 1 s request throttle drive another attempt.
        List<CrystalEffect> effects = GetEffects(crystal);
        if (count <= 0 || effects == null || effects.Count == 0)
        {
            _specialsApplied.Remove(syncId);
            Bug($"apply SPECIALS empty sync={syncId} wanted={count} — retry in 1s");
            return;
        }

        // On success, interaction is enabled, the crystal is registered with its chunk, both
        // indexes are updated, and the crystal is handed to local authority.
        if (go.TryGetComponent(out UsableObject usable) && usable != null)
            usable.enabled = true;

        TryRegisterChunk(crystal);
        Store(go, syncId, null, payload);
        _specialsApplied.Add(syncId);
        CrystalLocalAuthority.MarkLocal(go);
        CrystalLocalAuthority.MarkAuthoritySatisfied(syncId);
        Bug($"apply SPECIALS ok sync={syncId} effects={(effects == null ? 0 : effects.Count)}");
    }

    private static void TryRegisterChunk(CrystalBehaviour crystal)
    {
        // Only crystals with effects in an existing world are registered, using the chunk nearest
        // the crystal's position.
        if (crystal == null) return;
        List<CrystalEffect> effects = GetEffects(crystal);
        if (effects == null || effects.Count == 0) return;
        if (WorldGeneration.world == null || !WorldGeneration.world.worldExists) return;
        crystal.CheckCurrentChunk(WorldGeneration.world.GetClosestChunkScript(crystal.transform.position));
    }

    private static void RebuildEffects(CrystalBehaviour crystal, byte[] effectIds,
        (float, byte)[] effectStates = null)
    {
        // Compares the incoming ids with the live list by type and index. When they match, the
        // live instances are kept and only the transmitted timers and flags are written.
        List<CrystalEffect> existing = GetEffects(crystal);
        EnsureEffectMaps();

        // Host never loses effect state on SPECIALS: replaying the join capture must not
        // respawn visuals / respawn ignite.
        if (!NeedsEffectRebuild(existing, effectIds))
        {
            IgnoreEffectChildren(crystal);
            ApplyEffectStates(existing, effectStates);
            return;
        }

        // A mismatch tears down the effect visuals, looping audio and heater, and replaces the
        // list with new instances. Each one is bound to the crystal, started, then given the state
        // at the same index. Ids outside the table are skipped, but states stay aligned by index
        // with the ids array.
        ClearEffectChildren(crystal);

        List<CrystalEffect> list = new List<CrystalEffect>();
        crystal.effects = list;

        for (int i = 0; i < effectIds.Length; i++)
        {
            int id = effectIds[i];
            if (id < 0 || id >= _factories.Length) continue;
            CrystalEffect effect = _factories[id]();
            effect.crystal = crystal;
            list.Add(effect);
            effect.Start();
            if (effectStates != null && i < effectStates.Length)
                ApplyOneEffectState(effect, effectStates[i].Item1, effectStates[i].Item2);
        }

        // Two or more effects add one distortion child if none exists yet, with strength 0.015 per
        // effect; three effects give 0.045.
        if (list.Count > 1)
        {
            bool hasDistort = false;
            for (int i = 0; i < crystal.transform.childCount; i++)
            {
                if (crystal.transform.GetChild(i).name.Contains("CrystalDistort"))
                {
                    hasDistort = true;
                    break;
                }
            }

            if (!hasDistort)
            {
                GameObject distort = Utils.Create("Special/CrystalDistort", crystal.transform);
                distort.transform.localPosition = Vector3.zero;
                distort.transform.localScale = Vector3.one;
                distort.transform.rotation = Quaternion.identity;

                SpriteRenderer sr = distort.GetComponent<SpriteRenderer>();
                if (sr != null && sr.material != null)
                    sr.material.SetFloat("_DistortStrength", list.Count * 0.015f);
            }
        }

        // Children, including any just spawned by Start, are marked ignore-sync only after all
        // effects are created.
        IgnoreEffectChildren(crystal);

        // The description gets one suffix naming the effect count, with dedicated text up to four
        // effects and a shared text beyond that. The containment check keeps a repeat rebuild from
        // appending the same suffix again.
        if (crystal.build != null && list.Count > 0)
        {
            string effectsString = list.Count switch
            {
                1 => " " + Locale.GetOther("crystaleffect1"),
                2 => " " + Locale.GetOther("crystaleffect2"),
                3 => " " + Locale.GetOther("crystaleffect3"),
                4 => " " + Locale.GetOther("crystaleffect4"),
                _ => " " + Locale.GetOther("crystaleffectmany")
            };

            if (crystal.build.description == null ||
                !crystal.build.description.Contains(effectsString.Trim()))
            {
                crystal.build.description += effectsString;
            }
        }
    }

    /// <summary>
    /// Effect visual GameObjects are children of the crystal; mark their trackers as
    /// ignore-sync so they are not sent as separate spawns. The host sends one capture instead.
    /// </summary>
    private static void IgnoreEffectChildren(CrystalBehaviour crystal)
    {
        if (crystal == null) return;
        for (int i = 0; i < crystal.transform.childCount; i++)
        {
            Transform t = crystal.transform.GetChild(i);
            if (t == null) continue;
            t.gameObject.GetOrAddComponent<LanrorexScavMultiGameObjectNetworkTracker_FORCEIGNORE>();
        }
    }

    private static void ClearEffectChildren(CrystalBehaviour crystal)
    {
        // Removes children whose names contain the fire, distortion or heatwave markers, every
        // looping AudioSource on the crystal's object, and its Heater; other children are left.
        if (crystal == null) return;

        for (int i = crystal.transform.childCount - 1; i >= 0; i--)
        {
            Transform child = crystal.transform.GetChild(i);
            if (child == null) continue;
            string name = child.name;
            if (name.Contains("CrystalFire") || name.Contains("CrystalDistort") || name.Contains("heatwave"))
                UnityEngine.Object.Destroy(child.gameObject);
        }

        AudioSource[] sources = crystal.GetComponents<AudioSource>();
        for (int i = 0; i < sources.Length; i++)
        {
            if (sources[i] != null && sources[i].loop) UnityEngine.Object.Destroy(sources[i]);
        }

        if (crystal.GetComponent<Heater>() is Heater heater)
            UnityEngine.Object.Destroy(heater);
    }

    private static bool NeedsEffectRebuild(List<CrystalEffect> existing, byte[] effectIds)
    {
        // No ids means nothing to rebuild. A rebuild is needed when the live list is empty, has a
        // different length, or any slot differs in exact type from the id at that index. Example:
        // live [A, B] against ids for [B, A] rebuilds, while live [A, B] against ids for [A, B]
        // keeps the instances.
        if (effectIds == null || effectIds.Length == 0) return false;
        if (existing == null || existing.Count == 0) return true;
        if (existing.Count != effectIds.Length) return true;

        for (int i = 0; i < effectIds.Length; i++)
        {
            int id = effectIds[i];
            if (id < 0 || id >= _effectTypes.Length) return true;
            if (existing[i] == null || existing[i].GetType() != _effectTypes[id]) return true;
        }
        return false;
    }

    private static void ApplyEffectStates(List<CrystalEffect> effects, (float, byte)[] effectStates)
    {
        // Applies states only up to the shorter of the two lengths.
        if (effects == null || effectStates == null) return;
        int n = Mathf.Min(effects.Count, effectStates.Length);
        for (int i = 0; i < n; i++)
            ApplyOneEffectState(effects[i], effectStates[i].Item1, effectStates[i].Item2);
    }

    private static void ApplyOneEffectState(CrystalEffect effect, float cooldownOrTimer, byte flags)
    {
        // Gravity is detected by type or by the gravity bit, and forceMult gets only the sign: a
        // negative float sets -1, anything else sets +1. Other effects get the float in cooldown,
        // or in timer if there is no cooldown field.
        if (effect == null) return;
        Traverse effectTv = Traverse.Create(effect);
        if (effect is CrystalGravity || (flags & FlagGravityForce) != 0)
        {
            Traverse forceTv = effectTv.Field("forceMult");
            if (forceTv.FieldExists())
                forceTv.SetValue(cooldownOrTimer >= 0f ? 1f : -1f);
        }
        else
        {
            Traverse cooldownTv = effectTv.Field("cooldown");
            if (cooldownTv.FieldExists())
                cooldownTv.SetValue(cooldownOrTimer);
            else
            {
                Traverse timerTv = effectTv.Field("timer");
                if (timerTv.FieldExists()) timerTv.SetValue(cooldownOrTimer);
            }
        }

        // activated is always overwritten from bit 0 when the field exists.
        Traverse activatedTv = effectTv.Field("activated");
        if (activatedTv.FieldExists()) activatedTv.SetValue((flags & 1 << 0) != 0);

        Traverse timerStartedTv = effectTv.Field("timerStarted");
        // The previous timerStarted is read before it is overwritten, so the unstable-arm hook
        // fires only on a false-to-true change and not on every resend for an already armed
        // crystal.
        bool wasStarted = timerStartedTv.FieldExists() && timerStartedTv.GetValue<bool>();
        if (timerStartedTv.FieldExists())
        {
            bool nowStarted = (flags & 1 << 1) != 0;
            timerStartedTv.SetValue(nowStarted);
            if (nowStarted && !wasStarted &&
                effect is CrystalUnstable unstableFx)
            {
                CrystalDelayedFx.OnUnstableArmed(unstableFx, playTick: true);
            }
        }

        // An activated EMP has its part object hidden.
        if ((flags & 1 << 0) != 0 && effect is CrystalEMP)
        {
            Traverse partTv = effectTv.Field("part");
            if (partTv.FieldExists() && partTv.GetValue<GameObject>() is GameObject part && part != null)
                part.SetActive(false);
        }
    }

    private static void ApplyExactColor(CrystalBehaviour crystal, Color32 spriteCol, Color32 lightCol,
        float intensity, bool volumeEnabled, float volume, float falloff, float outerRadius = -1f)
    {
        // Writes exactly the captured values. Volume intensity is written only when volumetric
        // light is on, and the outer radius only when positive, so the default of -1 leaves the
        // radius unchanged.
        if (crystal.sprite != null)
            crystal.sprite.color = spriteCol;

        if (crystal.light != null)
        {
            crystal.light.color = lightCol;
            crystal.light.intensity = intensity;
            crystal.light.volumeIntensityEnabled = volumeEnabled;
            if (volumeEnabled) crystal.light.volumeIntensity = volume;
            crystal.light.falloffIntensity = falloff;
            if (outerRadius > 0f) crystal.light.pointLightOuterRadius = outerRadius;
        }
    }

    public static void HostPushRegisteredCrystalStates()
    {
        // Offers every crystal-like registered object to all non-host clients. HostCapture
        // refreshes the cache first, and ServerSendTo captures again, falling back to the cache
        // when capture is not yet possible.
        if (!Net.IsServer) return;
        IReadOnlyList<knetid> recipients = ServerMain.AllClientIdsExceptHost;
        if (recipients == null || recipients.Count == 0) return;

        int sent = 0;
        foreach (KeyValuePair<GameObject, SyncInfo> kv in NetObjectRegistry.SyncRegistry)
        {
            SyncInfo si = kv.Value;
            if (si == null || si.go == null) continue;
            if (!LooksLikeCrystal(si.go)) continue;
            HostCapture(si.go);
            ServerSendTo(si.syncId, recipients);
            sent++;
        }
        if (sent > 0) Bug($"push registered sent={sent}");
    }

    /// <summary>
    /// Hooks worldgen completion for both roles, clearing the caches first so nothing from an
    /// earlier world is matched by position. The host then marks every crystal-like building as
    /// generated before capturing it, so capture succeeds even without rolled effects. It flushes
    /// pending captures and pushes FILL, SPECIALS and bags to clients. A client drops its applied
    /// marks and reapplies or requests every crystal.
    /// </summary>
    [CTPostInit]
    private static void Init()
    {
        WorldMP.OnWorldgenFinish += () =>
            {
                ClearLayerCaches();
                if (Net.IsServer)
                {
                    foreach (BuildingEntity build in UnityEngine.Object.FindObjectsOfType<BuildingEntity>())
                    {
                        if (build == null) continue;
                        if (!LooksLikeCrystal(build.gameObject)) continue;
                        MarkGenerationDone(build.gameObject);
                        HostCapture(build.gameObject);
                    }
                    HostFlushPendingCaptures();
                    HostPushRegisteredCrystalStates();
                    CrystalLocalAuthority.HostPushRegisteredBags();
                    Bug($"worldgen capture cells={_byPos.Count} entries={PosEntryCount()} pending={_pendingCapture.Count}");
                }
                if (Net.IsClient) ClientResyncAllCrystals();
            };
    }

    /// <summary>
    /// Answers a client's FILL request. Only an id whose live object is clearly not a crystal is
    /// refused; an id with no live object still reaches ServerSendTo, which serves it from the
    /// by-id caches if present.
    /// </summary>
    [ServerReceiver(NetmsgId.SERVER_RequestCrystalState)]
    private static void Server_RequestFill(knetid clientId, NetDataReader reader)
    {
        reader.Get(out knetid syncId);
        Bug($"host recv req FILL sync={syncId} from={clientId}");
        if (NetObjectRegistry.TryGetSyncInfo(syncId, out SyncInfo si) &&
            si.go != null && !si.go.TryGetComponent<CrystalBehaviour>(out _) &&
            !LooksLikeCrystal(si.go))
        {
            return;
        }

        ServerSendTo(syncId, new[] { clientId });
    }

    /// <summary>
    /// Answers a SPECIALS request. With no live object, only cached bytes can be sent, and a live
    /// object must be marked special or hold effects. A fresh capture is preferred and stored;
    /// otherwise cached bytes found by id or position are sent. With neither, nothing is sent and
    /// the client's throttle repeats the request.
    /// </summary>
    [ServerReceiver(NetmsgId.SERVER_RequestCrystalSpecials)]
    private static void Server_RequestSpecials(knetid clientId, NetDataReader reader)
    {
        reader.Get(out knetid syncId);
        Bug($"host recv req SPECIALS sync={syncId} from={clientId}");
        if (!NetObjectRegistry.TryGetSyncInfo(syncId, out SyncInfo si) || si.go == null)
        {
            if (_specialsBySync.TryGetValue(syncId, out byte[] cached) && cached != null)
            {
                SendSpecials(cached, new[] { clientId });
                return;
            }
            Bug($"host SPECIALS miss sync={syncId}");
            return;
        }

        if (!IsSpecial(si.go))
        {
            if (!si.go.TryGetComponent(out CrystalBehaviour hostCb) || GetEffects(hostCb) is not { Count: > 0 })
            {
                Bug($"host SPECIALS refuse sync={syncId} not special");
                return;
            }
        }

        if (CapturePair(si.go, syncId, out _, out byte[] fresh) && fresh != null)
        {
            Store(si.go, syncId, null, fresh);
            SendSpecials(fresh, new[] { clientId });
            return;
        }

        if (TrySpecials(syncId, PosKeyOf(si.go), out byte[] stored))
        {
            SendSpecials(stored, new[] { clientId });
            return;
        }

        Bug($"host SPECIALS empty sync={syncId}");
    }

    [ClientReceiver(NetmsgId.CLIENT_CrystalState, needsToBeRegistered: true)]
    private static void Client_ReceiveFill(knetid _, NetDataReader reader)
    {
        ReceiveState(reader);
    }

    [ClientReceiver(NetmsgId.CLIENT_CrystalSpecials, needsToBeRegistered: true)]
    private static void Client_ReceiveSpecials(knetid _, NetDataReader reader)
    {
        ReceiveSpecials(reader);
    }

    public static bool LooksLikeCrystalId(string id)
    {
        // Case-insensitive substring test on a resource id; null or empty is never a crystal.
        return !string.IsNullOrEmpty(id) &&
               id.IndexOf("crystal", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Crystal/chunk generation can pick up thousands of ROBJECTs. Create in small
    /// per-frame batches with a load-screen step, then sweep crystals.
    /// </summary>
    private static void CollectPendingSyncInfos(List<SyncInfo> needCreate, List<SyncInfo> needCrystalApply)
    {
        // Both lists are cleared first so they can be reused. Entries whose resource id cannot be
        // read or is empty are skipped. Those without a live object go to the create list, and
        // live ones with a crystal-like id go to the apply list.
        needCreate.Clear();
        needCrystalApply.Clear();
        foreach (KeyValuePair<knetid, SyncInfo> kv in NetObjectRegistry.NetIdToSyncInfoDict)
        {
            SyncInfo si = kv.Value;
            if (si == null) continue;
            string id;
            try
            {
                id = si.resourceId.Value;
            }
            catch
            {
                continue;
            }
            if (string.IsNullOrEmpty(id)) continue;

            if (si.go == null)
            {
                needCreate.Add(si);
                continue;
            }

            if (LooksLikeCrystalId(id))
                needCrystalApply.Add(si);
        }
    }

    /// <summary>
    /// Builds the progress string for the load screen. Example: index 5 of 20 gives t=0.25 and 25%,
    /// and RoundToInt(5.5)=6 filled cells, so the bar is six '#' and sixteen '-'. A total of 0 is
    /// divided as 1, so it never divides by zero.
    /// </summary>
    private static string FormatSyncLoadText(string label, int index, int total)
    {
        float t = Mathf.Clamp01((float)index / Math.Max(1, total));
        int pct = Mathf.RoundToInt(t * 100f);
        const int inner = 22;
        int filled = Mathf.Clamp(Mathf.RoundToInt(t * inner), 0, inner);
        string bar = "[" + new string('#', filled) + new string('-', inner - filled) + "]";
        return $"Syncing {label}..\n ({index}/{total})\n{bar} {pct}%\n\n \n ";
    }

    /// <summary>
    /// Client coroutine that does nothing unless there is pending work and the loading object is
    /// visible. Applied marks and throttles are cleared so every crystal is reconsidered. Each
    /// missing object is created in its own frame: GrantOne lets exactly one create pass
    /// LoadStep.TryAllowCreate that frame, and an exception from CreateObject is swallowed so the
    /// sweep continues. Crystals are applied right after creation, then the remaining live crystals
    /// one per frame; the finally ends the load step when the loop finishes or throws.
    /// </summary>
    public static IEnumerator ClientLoadingScreenStep(WorldGeneration world)
    {
        if (!Net.IsClient) yield break;
        if (world == null) yield break;

        List<SyncInfo> needCreate = new List<SyncInfo>(512);
        List<SyncInfo> needCrystalApply = new List<SyncInfo>(256);
        CollectPendingSyncInfos(needCreate, needCrystalApply);

        int total = needCreate.Count + needCrystalApply.Count;
        if (total == 0) yield break;
        if (world.loadingObject == null) yield break;
        if (!world.loadingObject.activeSelf) yield break;

        _fillApplied.Clear();
        _specialsApplied.Clear();
        _nextFillAt.Clear();
        _nextSpecialAt.Clear();

        LoadStep.Begin();
        try
        {
            int done = 0;
            for (int i = 0; i < needCreate.Count; i++)
            {
                SyncInfo b = needCreate[i];
                // Entries already created since collection still advance the counter, so progress
                // reaches the total.
                if (b == null || b.go != null) { done++; continue; }

                world.SetLoadingTextNoLocale(FormatSyncLoadText("world objects", done + 1, total));
                LoadStep.GrantOne();
                try
                {
                    b.CreateObject();
                }
                catch
                {
                }
                if (b.go != null && LooksLikeCrystal(b.go))
                    ClientTryApplyOrRequest(b);

                done++;
                yield return null;
            }

            for (int i = 0; i < needCrystalApply.Count; i++)
            {
                SyncInfo si = needCrystalApply[i];
                if (si == null || si.go == null) { done++; continue; }
                world.SetLoadingTextNoLocale(FormatSyncLoadText("crystals", done + 1, total));
                ClientTryApplyOrRequest(si);
                done++;
                yield return null;
            }
        }
        finally
        {
            LoadStep.End();
        }
    }

    // ------------------------------------------------------------------
    // State
    // ------------------------------------------------------------------
    public static class LoadStep
    {
        /// <summary>
        /// Gate for object creation during the loading step. Begin and End toggle the active state
        /// and clear any grant, GrantOne stamps the current frame, and TryAllowCreate returns true
        /// at most once per grant and only in that same frame. Example: GrantOne in frame 100 lets
        /// one TryAllowCreate in frame 100 succeed; a second call, or a call in frame 101, fails.
        /// </summary>
        private static bool _active;
        private static int _grantFrame = -1;

        public static bool Active => _active;

        public static void Begin()
        {
            _active = true;
            _grantFrame = -1;
        }

        public static void End()
        {
            _active = false;
            _grantFrame = -1;
        }

        /// <summary>Grant one create for this frame only (never loop).</summary>
        public static void GrantOne()
        {
            _grantFrame = Time.frameCount;
        }

        public static bool TryAllowCreate()
        {
            if (!_active) return false;
            if (_grantFrame != Time.frameCount) return false;
            _grantFrame = -1;
            return true;
        }
    }

    /// <summary>
    /// Value type, so Store replaces list slots with new instances instead of editing them. A
    /// syncId of 0 marks a capture not yet bound to any sync object.
    /// </summary>
    private struct PosEntry
    {
        public knetid syncId;
        public byte[] fill;
        public byte[] specials;
    }

    /// <summary>
    /// Maps position keys to captures; several entries can share one cell.
    /// </summary>
    private static readonly Dictionary<long, List<PosEntry>> _byPos = new Dictionary<long, List<PosEntry>>();
    /// <summary>
    /// Payloads keyed by sync id; stored captures are re-headed with that id, and client receipts
    /// keep the id they arrived with.
    /// </summary>
    private static readonly Dictionary<knetid, byte[]> _fillBySync = new Dictionary<knetid, byte[]>();
    private static readonly Dictionary<knetid, byte[]> _specialsBySync = new Dictionary<knetid, byte[]>();
    /// <summary>
    /// Ids whose payload has reached the object; removing an id is how every retry path forces a
    /// reapply.
    /// </summary>
    private static readonly HashSet<knetid> _fillApplied = new HashSet<knetid>();
    private static readonly HashSet<knetid> _specialsApplied = new HashSet<knetid>();
    /// <summary>
    /// Unscaled times before which a new request for that id is withheld.
    /// </summary>
    private static readonly Dictionary<knetid, float> _nextFillAt = new Dictionary<knetid, float>();
    private static readonly Dictionary<knetid, float> _nextSpecialAt = new Dictionary<knetid, float>();
    /// <summary>
    /// Host objects whose capture must be retried by HostFlushPendingCaptures.
    /// </summary>
    private static readonly HashSet<GameObject> _pendingCapture = new HashSet<GameObject>();

    /// <summary>
    /// Per-frame and per-tick limits for object construction and capture work.
    /// </summary>
    public static class SyncBudget
    {
        /// <summary>Max host register/flush captures per NetUpdate (ROBJECT generation storms).</summary>
        public const int HostRegisterPerStamp = 8;
        /// <summary>Max client OBJECT constructs per frame (prevents spawn spikes).</summary>
        public const int ClientCreatePerFrame = 4;
        /// <summary>Max capture+send per stamp tick on host.</summary>
        public const int HostPushPerFrame = 8;

        private static int _createFrame = -1;
        private static int _createsThisFrame;

        /// <summary>
        /// The counter resets on the first call in a new frame. Four calls succeed, and the fifth
        /// and later return false until the frame changes.
        /// </summary>
        public static bool TryConsumeClientCreate()
        {
            int f = Time.frameCount;
            if (f != _createFrame)
            {
                _createFrame = f;
                _createsThisFrame = 0;
            }
            if (_createsThisFrame >= ClientCreatePerFrame) return false;
            _createsThisFrame++;
            return true;
        }
    }

    /// <summary>
    /// Client worldgen would spawn crystal prefabs that roll their own random effects.
    /// Host crystals are authoritative via FILL/SPECIALS — skip local crystal prefab
    /// Create during client terrain gen.
    /// </summary>
    public static class ClientGenThrottle
    {
        /// <summary>
        /// While a client is generating terrain, crystal creates are answered with one shared,
        /// hidden, inactive stub object instead of a real prefab; IsCrystalStub recognizes it by
        /// name so callers can tell it apart.
        /// </summary>
        public const string CrystalStubName = "~mp-crystal-skip";
        public static bool TerrainGenActive;
        private static GameObject _crystalStub;
        private static CrystalBehaviour _crystalStubBehaviour;
        private static int _crystalSkips;

        public static bool IsCrystalStub(CrystalBehaviour c)
        {
            return c != null &&
                   c.gameObject != null &&
                   c.gameObject.name == CrystalStubName;
        }

        /// <summary>
        /// Acts only on a running client while generation is under way, and only for crystal-like
        /// ids; the distortion overlay id that RebuildEffects requests is exempt. The stub is built
        /// once, hidden and not saved, and carries a CrystalBehaviour so code expecting one finds
        /// it. Returning true tells the caller that result was replaced.
        /// </summary>
        public static bool TrySkipCrystalCreate(string id, ref GameObject result)
        {
            if (!Net.IsRunning || !Net.IsClient) return false;
            if (!SharedMain.LocalWorldIsGenerating && !Util.IsGeneratingWorld()) return false;
            if (!CrystalAuthority.LooksLikeCrystalId(id)) return false;
            if (string.Equals(id, "Special/CrystalDistort", StringComparison.OrdinalIgnoreCase))
                return false;

            if (_crystalStub == null)
            {
                _crystalStub = new GameObject(CrystalStubName);
                _crystalStub.hideFlags = HideFlags.HideAndDontSave;
                _crystalStub.SetActive(false);
                _crystalStubBehaviour = _crystalStub.AddComponent<CrystalBehaviour>();
            }

            result = _crystalStub;
            _crystalSkips++;
            return true;
        }

        /// <summary>
        /// Both notes set TerrainGenActive and reset the skip counter.
        /// </summary>
        public static void NoteTerrainBegin(int depth)
        {
            TerrainGenActive = true;
            _crystalSkips = 0;
        }

        public static void NoteTerrainEnd(int depth)
        {
            TerrainGenActive = false;
            _crystalSkips = 0;
        }
    }
}
