/*
 * Turns a crystal's state into a small byte bag on the host and rebuilds it on clients. The host
 * reads sprite and light colors, light settings, heater values, size, flip and effect ids in
 * TryCaptureBag, caches the bag per sync id and sends it reliably. Clients cache it in StoreBag
 * and apply it in TryApplyBagToGo, or ask for it with MaybeRequestBag. Three static collections
 * keyed by sync id hold the cached bags, the applied ids and the request throttle. When a client
 * already has a local crystal near a replica, TryDiscardReplica hands the sync record to it and
 * destroys the replica one frame later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Together
{
    /// <summary>
    /// Local-only crystal pipeline. The host captures each crystal's visuals, heater and effects into a bag;
    /// clients store and apply it, or hand a replica over to a matching local crystal.
    /// </summary>
    public static class CrystalLocalAuthority
    {
        /// <summary>
        /// Bits of the bag's flags byte. They are set in TryCaptureBag and tested in
        /// TryApplyBagToGo and ApplyFlip, so both sides must keep the same values.
        /// </summary>
        public const byte FlagFlip = 0b10;
        public const byte FlagHasHeater = 0b100;
        public const byte FlagVolumeLight = 0b1000;
        public const byte FlagSpecial = 0b10000;

        /// <summary>
        /// Squared distance limit for matching a replica to a local crystal. With 1, only crystals
        /// within one world unit match, and no square root is needed.
        /// </summary>
        private const float MatchRadiusSq = 1f;
        /// <summary>
        /// Type names of marker components, matched by FindComponentByTypeName so no compile-time
        /// reference to their types is needed.
        /// </summary>
        private const string CsLocalMarkerName = "MoreStructuresLocalObjectMarker";
        private const string CsPropsMarkerName = "CrystalPropertiesMarker";

        /// <summary>
        /// Last bag seen per sync id: captured on the host, received on clients.
        /// </summary>
        private static readonly Dictionary<knetid, byte[]> _bagBySync = new Dictionary<knetid, byte[]>();
        /// <summary>
        /// Sync ids whose authority is already settled. StoreBag removes an id so that a newer bag
        /// gets applied again.
        /// </summary>
        private static readonly HashSet<knetid> _bagApplied = new HashSet<knetid>();
        /// <summary>
        /// Earliest unscaled time at which MaybeRequestBag may ask the server again for each id.
        /// </summary>
        private static readonly Dictionary<knetid, float> _nextBagRequestAt = new Dictionary<knetid, float>();
        private static FieldInfo _crystalEffectsField;

        /// <summary>True when the crystal already has a local marker, initialized props or Custom Structures markers.</summary>
        public static bool IsLocalAuth(GameObject go)
        {
            if (go == null)
                return false;
            // Any one of three signals is enough, checked from cheapest to most costly. The last
            // one scans every component by type name.
            if (go.GetComponent<TogetherCrystalLocalMarker>() != null)
                return true;
            var props = go.GetComponent<TogetherCrystalProps>();
            if (props != null && props.Initialized)
                return true;
            return HasCustomStructuresCrystalAuth(go);
        }

        public static bool HasCustomStructuresCrystalAuth(GameObject go)
        {
            return go != null
                && (FindComponentByTypeName(go, CsLocalMarkerName) != null
                    || FindComponentByTypeName(go, CsPropsMarkerName) != null);
        }

        public static void MarkLocal(GameObject go)
        {
            if (go == null)
                return;
            if (go.GetComponent<TogetherCrystalLocalMarker>() == null)
                go.AddComponent<TogetherCrystalLocalMarker>();
        }

        public static void MarkAuthoritySatisfied(knetid syncId)
        {
            // Id 0 means the object has no sync identity, so nothing is recorded for it.
            if (syncId.id == 0)
                return;
            _bagApplied.Add(syncId);
            // The sibling authority class is told as well, so both keep the same view of settled
            // ids.
            CrystalAuthority.MarkLocalAuthSatisfied(syncId);
        }

        public static bool BagApplied(knetid syncId)
        {
            return syncId.id != 0 && _bagApplied.Contains(syncId);
        }

        /// <summary>
        /// Bags, applied ids and throttle times are dropped together. Afterwards every crystal
        /// needs a new bag and may be requested again at once.
        /// </summary>
        public static void ClearLayerCaches()
        {
            _bagBySync.Clear();
            _bagApplied.Clear();
            _nextBagRequestAt.Clear();
        }

        #region Component capture / bags

        public static Component FindComponentByTypeName(GameObject go, string typeName)
        {
            if (go == null || string.IsNullOrEmpty(typeName))
                return null;
            // Uses a linear scan and compares short type names only, without namespaces. The first
            // match wins.
            foreach (var comp in go.GetComponents<Component>())
            {
                if (comp != null && comp.GetType().Name == typeName)
                    return comp;
            }
            return null;
        }

        public static TogetherCrystalProps EnsureProps(GameObject go)
        {
            if (go == null)
                return null;
            var props = go.GetComponent<TogetherCrystalProps>();
            if (props == null)
                props = go.AddComponent<TogetherCrystalProps>();
            return props;
        }

        public static bool TryCaptureBag(GameObject go, knetid syncId, out byte[] bag)
        {
            bag = null;
            if (go == null)
                return false;

            // Objects without CrystalBehaviour can still be captured, but only once generation has
            // finished. Otherwise the capture fails and the caller can retry later.
            go.TryGetComponent<CrystalBehaviour>(out var crystal);
            if (crystal == null && !CrystalAuthority.IsGenerationDone(go))
                return false;

            var effects = crystal != null ? CrystalAuthority.GetEffects(crystal) : null;
            if (effects == null)
                effects = new List<CrystalEffect>();

            // A crystal with no effects whose generation is not done may simply not have rolled
            // its effects yet. It is skipped, so an empty bag is not broadcast.
            if (crystal != null && effects.Count == 0 && !CrystalAuthority.IsGenerationDone(go))
                return false;

            // The renderer and light fields on CrystalBehaviour are preferred, with components on
            // the object as fallback. With neither, the sprite is white and the light copies the
            // sprite color.
            SpriteRenderer sprite = crystal != null && crystal.sprite != null
                ? crystal.sprite
                : go.GetComponent<SpriteRenderer>();
            Light2D light = crystal != null && crystal.light != null ? crystal.light : go.GetComponent<Light2D>();

            byte flags = 0;
            if (go.transform.localScale.x < 0f)
                flags |= FlagFlip;
            if (effects.Count > 0 || CrystalAuthority.IsSpecial(go))
                flags |= FlagSpecial;

            // With no light, intensity defaults to 1 and volume and falloff stay 0. The flags then
            // lack FlagVolumeLight.
            Color32 spriteCol = sprite != null ? (Color32)sprite.color : (Color32)Color.white;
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
            var heater = go.TryGetComponent<Heater>(out var h) ? h : null;
            if (heater != null)
            {
                flags |= FlagHasHeater;
                heaterTemp = heater.desiredTemp;
                heaterLerp = heater.tempLerpStrength;
            }

            float crystalSize = crystal != null ? crystal.crystalSize : 1f;
            float outerRadius = light != null ? light.pointLightOuterRadius : 0f;

            // Wire order: sync id, flags, sprite RGB and alpha, light RGB and alpha, seven floats,
            // effect count, one id byte per effect, one force float per effect. TryApplyBagToGo
            // reads fields in exactly this order.
            var writer = new NetDataWriter();
            writer.Put((ushort)syncId);
            writer.Put(flags);
            MyLiteNetLibExtensions.Put(writer, (Color24)spriteCol);
            writer.Put(spriteCol.a);
            MyLiteNetLibExtensions.Put(writer, (Color24)lightCol);
            writer.Put(lightCol.a);
            writer.Put(intensity);
            writer.Put(volume);
            writer.Put(falloff);
            writer.Put(heaterTemp);
            writer.Put(heaterLerp);
            writer.Put(crystalSize);
            writer.Put(outerRadius);

            // At most 16 effects go on the wire. With 20 effects, count is 16 and effects 16 to 19
            // are left out of both loops.
            byte count = (byte)Mathf.Clamp(effects.Count, 0, 16);
            writer.Put(count);
            for (int i = 0; i < count; i++)
            {
                int id = CrystalAuthority.EffectIdOf(effects[i]);
                // Ids outside 0..255 are clamped to fit one byte. For example, -1 becomes 0 and
                // 300 becomes 255.
                writer.Put((byte)Mathf.Clamp(id, 0, 255));
            }
            for (int i = 0; i < count; i++)
            {
                // Only gravity effects carry a force, and only its sign: a forceMult of -0.5 is
                // written as -1 and 0 as +1. Every other effect writes 0.
                float force = 0f;
                if (effects[i] is CrystalGravity)
                {
                    var traverse = Traverse.Create(effects[i]);
                    force = traverse.Field("forceMult").GetValue<float>() >= 0f ? 1f : -1f;
                }
                writer.Put(force);
            }

            bag = writer.CopyData();
            return true;
        }

        public static void HostCaptureAndBroadcastBag(GameObject go, SyncInfo si = null)
        {
            if (!Net.IsServer || go == null)
                return;
            // Crystals with the external marker components are left alone. No bag is captured or
            // sent for them.
            if (HasCustomStructuresCrystalAuth(go))
                return;

            // When the caller passes no SyncInfo, the registry is looked up. If that fails, the
            // sync id stays default, and the bag is still sent but never cached.
            si ??= NetObjectRegistry.TryGetSyncInfo(go, out var found) ? found : null;
            knetid syncId = si != null ? si.syncId : default;

            if (!TryCaptureBag(go, syncId, out var bag) || bag == null)
                return;

            // A bag identical to the cached one is not sent again, so repeated calls for an
            // unchanged crystal cost no traffic.
            if (syncId.id != 0 && _bagBySync.TryGetValue(syncId, out var prev) && CrystalAuthority.SameBytes(prev, bag))
                return;

            if (syncId.id != 0)
                _bagBySync[syncId] = bag;

            SendBag(bag, ServerMain.AllClientIdsExceptHost);
        }

        public static void HostPushRegisteredBags()
        {
            if (!Net.IsServer)
                return;
            // Nothing is captured when no remote clients are connected.
            var clients = ServerMain.AllClientIdsExceptHost;
            if (clients == null || clients.Count == 0)
                return;

            // Pushes every registered crystal to all clients without comparing against the cache,
            // and refreshes the cache as it goes.
            foreach (var kv in NetObjectRegistry.SyncRegistry)
            {
                var si = kv.Value;
                if (si == null || si.go == null)
                    continue;
                if (!CrystalAuthority.LooksLikeCrystal(si.go))
                    continue;
                if (HasCustomStructuresCrystalAuth(si.go))
                    continue;
                if (!TryCaptureBag(si.go, si.syncId, out var bag) || bag == null)
                    continue;
                _bagBySync[si.syncId] = bag;
                SendBag(bag, clients);
            }
        }

        private static void SendBag(byte[] bag, IReadOnlyList<knetid> who)
        {
            // Bags shorter than 4 bytes, and empty recipient lists, are dropped without sending.
            if (bag == null || bag.Length < 4 || who == null || who.Count == 0)
                return;
            var w = Net.CreateWriter(NetmsgId.CLIENT_CrystalBag);
            w.PutBytesWithLength(bag);
            Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, w, who);
        }

        public static void ServerSendBagTo(knetid syncId, IReadOnlyList<knetid> who)
        {
            if (!Net.IsServer || who == null || who.Count == 0)
                return;

            // A fresh capture wins over the cache. The cached bag is the fallback, used when the
            // object is gone or not ready, so a request can still be answered.
            byte[] bag = null;
            if (NetObjectRegistry.TryGetSyncInfo(syncId, out var si) && si != null && si.go != null)
            {
                if (HasCustomStructuresCrystalAuth(si.go))
                    return;
                if (TryCaptureBag(si.go, syncId, out var fresh))
                {
                    bag = fresh;
                    _bagBySync[syncId] = fresh;
                }
            }

            if (bag == null)
                _bagBySync.TryGetValue(syncId, out bag);
            if (bag != null)
                SendBag(bag, who);
        }

        public static void StoreBag(knetid syncId, byte[] bag)
        {
            if (syncId.id == 0 || bag == null)
                return;
            // A new bag clears the applied mark, so TryApplyCachedBag applies it again rather than
            // treating the id as settled.
            _bagBySync[syncId] = bag;
            _bagApplied.Remove(syncId);
        }

        public static bool TryGetBag(knetid syncId, out byte[] bag)
        {
            // An entry counts only when it is non-null and at least 4 bytes long, the same minimum
            // SendBag enforces.
            if (_bagBySync.TryGetValue(syncId, out bag))
                return bag != null && bag.Length >= 4;
            return false;
        }

        public static bool TryApplyBagToGo(GameObject go, knetid syncId, byte[] bag)
        {
            if (go == null || bag == null || bag.Length < 4)
                return false;

            // For crystals with the external markers, authority is only marked as satisfied, and
            // the bag's contents are ignored.
            if (HasCustomStructuresCrystalAuth(go))
            {
                MarkAuthoritySatisfied(syncId);
                return true;
            }

            var reader = new NetDataReader(bag);
            MyLiteNetLibExtensions.Get(reader, out knetid wireId);
            // A caller id of 0 is replaced with the id stored in the bag header.
            if (syncId.id == 0)
                syncId = wireId;

            reader.Get(out byte flags);
            MyLiteNetLibExtensions.Get(reader, out Color24 spriteRgb);
            reader.Get(out byte spriteA);
            MyLiteNetLibExtensions.Get(reader, out Color24 lightRgb);
            reader.Get(out byte lightA);
            reader.Get(out float intensity);
            reader.Get(out float volume);
            reader.Get(out float falloff);
            reader.Get(out float heaterTemp);
            reader.Get(out float heaterLerp);
            reader.Get(out float crystalSize);
            reader.Get(out float outerRadius);

            reader.Get(out byte count);
            var effectIds = new byte[count];
            for (int i = 0; i < count; i++)
                reader.Get(out effectIds[i]);

            var effectForces = new float[count];
            // The force section is read only when enough bytes remain for count floats. Otherwise
            // every force stays 0, so bags without that section still load.
            if (reader.AvailableBytes >= count * 4)
            {
                for (int i = 0; i < count; i++)
                    reader.Get(out effectForces[i]);
            }

            var props = EnsureProps(go);
            props.Flags = flags;
            props.SpriteColor = (Color32)spriteRgb;
            // The Color24 cast gives RGB only. Alpha is written in a second step from the separate
            // alpha byte.
            props.SpriteColor = new Color32(props.SpriteColor.r, props.SpriteColor.g, props.SpriteColor.b, spriteA);
            Color32 lc = (Color32)lightRgb;
            lc.a = lightA;
            props.LightColor = lc;
            props.Intensity = intensity;
            props.Volume = volume;
            props.Falloff = falloff;
            props.HeaterTemp = heaterTemp;
            props.HeaterLerp = heaterLerp;
            props.CrystalSize = crystalSize;
            props.OuterRadius = outerRadius;
            props.EffectIds = effectIds;
            props.EffectForceMults = effectForces;
            props.HasAuthoredColor = true;
            // Reset here. On the plain path below it becomes true only after colors are applied.
            props.Initialized = false;

            // A crystal counts as special only when the flag is set and at least one effect id
            // came with it. A flag with zero effects is treated as plain.
            bool special = (flags & FlagSpecial) != 0 && count > 0;

            if (!go.TryGetComponent<CrystalBehaviour>(out var crystal))
            {
                // A plain object with no CrystalBehaviour gets colors, intensity and flip written
                // straight to its components. No behaviour is added.
                if (!special)
                {
                    var spr = go.GetComponent<SpriteRenderer>();
                    if (spr != null)
                        spr.color = props.SpriteColor;
                    var lgt = go.GetComponent<Light2D>();
                    if (lgt != null)
                    {
                        lgt.color = props.LightColor;
                        lgt.intensity = intensity;
                    }
                    ApplyFlip(go, flags);
                    props.Initialized = true;
                    MarkLocal(go);
                    MarkAuthoritySatisfied(syncId);
                    return true;
                }

                // Special objects without CrystalBehaviour get one built on the spot and wired to
                // the existing renderer, light and building. A UsableObject is added if missing.
                crystal = go.AddComponent<CrystalBehaviour>();
                crystal.sprite = go.GetComponent<SpriteRenderer>();
                crystal.light = go.GetComponent<Light2D>();
                crystal.build = go.GetComponent<BuildingEntity>();
                CrystalAuthority.EnsureClientEffectsList(crystal);
                if (!go.TryGetComponent<UsableObject>(out _))
                    go.AddComponent<UsableObject>();
            }

            crystal.crystalSize = crystalSize;
            ApplyFlip(go, flags);

            // Size, flip and the special mark are set before SetUpEffects runs.
            CrystalAuthority.SetSpecial(go, special);
            crystal.SetUpEffects();

            if ((flags & FlagHasHeater) != 0)
            {
                // Existing heaters are reused and missing ones are added. The multiplayer rewrite
                // component is added at most once.
                var heat = go.GetComponent<Heater>() ?? go.AddComponent<Heater>();
                heat.desiredTemp = heaterTemp;
                heat.tempLerpStrength = heaterLerp;
                go.GetOrAddComponent<HeaterMultiplayerRewrite>();
            }

            if (special && go.TryGetComponent<UsableObject>(out var usable) && usable != null)
                usable.enabled = true;

            MarkLocal(go);
            MarkAuthoritySatisfied(syncId);
            // MarkLocal has just added the local marker, so IsLocalAuth holds here even when props
            // were not marked initialized.
            return props.Initialized || IsLocalAuth(go);
        }

        private static void ApplyFlip(GameObject go, byte flags)
        {
            var scale = go.transform.localScale;
            // Keeps the scale size and sets only its sign. A near-zero x is treated as 1, so the
            // flip stays visible: scale.x 0 with FlagFlip gives -1, and scale.x -2 without it
            // gives 2.
            float absX = Mathf.Abs(scale.x) < 0.001f ? 1f : Mathf.Abs(scale.x);
            scale.x = (flags & FlagFlip) != 0 ? -absX : absX;
            go.transform.localScale = scale;
        }

        public static bool TryApplyCachedBag(SyncInfo si)
        {
            if (si == null || si.go == null)
                return false;
            // A crystal that is already applied or locally authored counts as success, and the
            // cached bag is not applied again.
            if (BagApplied(si.syncId) || IsLocalAuth(si.go))
            {
                MarkAuthoritySatisfied(si.syncId);
                return true;
            }
            if (!TryGetBag(si.syncId, out var bag))
                return false;
            return TryApplyBagToGo(si.go, si.syncId, bag);
        }

        public static void MaybeRequestBag(knetid syncId)
        {
            if (!Net.IsClient || syncId.id == 0 || BagApplied(syncId))
                return;
            // Unscaled time makes the 2.5 second throttle work even when timeScale is 0. A second
            // call within that window sends nothing.
            float now = Time.unscaledTime;
            if (_nextBagRequestAt.TryGetValue(syncId, out float next) && now < next)
                return;
            _nextBagRequestAt[syncId] = now + 2.5f;

            var w = Net.CreateWriter(NetmsgId.SERVER_RequestCrystalBag);
            w.Put((ushort)syncId);
            Net.Client_Send(DeliveryMethod.ReliableOrdered, w);
        }

        #endregion

        #region Replica handoff

        public static string CrystalResourceKey(GameObject go)
        {
            if (go == null)
                return null;
            // A non-empty building id is used first. Otherwise the object name is parsed.
            if (go.TryGetComponent<BuildingEntity>(out var build) && !string.IsNullOrEmpty(build.id))
                return build.id;

            string name = go.name;
            if (string.IsNullOrEmpty(name))
                return null;
            // Drops the "(Clone)" suffix, then returns the text between "res: " and the next ')'.
            // For "Foo (res: bar)(Clone)" the key is "bar". A name with no marker is returned
            // unchanged.
            if (name.EndsWith("(Clone)", StringComparison.Ordinal))
                name = name.Substring(0, name.Length - "(Clone)".Length);
            int markerIdx = name.IndexOf("res: ", StringComparison.Ordinal);
            if (markerIdx >= 0)
            {
                int start = markerIdx + "res: ".Length;
                int end = name.IndexOf(')', start);
                if (end > start)
                    return name.Substring(start, end - start).Trim();
            }
            return name;
        }

        public static bool ResourceIdsMatch(string wantedRes, GameObject go)
        {
            if (string.IsNullOrEmpty(wantedRes) || go == null)
                return false;
            string key = CrystalResourceKey(go);
            // Matching ignores case, and an empty key never matches.
            return !string.IsNullOrEmpty(key) && string.Equals(key, wantedRes, StringComparison.OrdinalIgnoreCase);
        }

        public static bool HasLocalMarkedCrystalAt(Vector2 position, GameObject except = null, string requiredRes = null)
        {
            // Scans every CrystalBehaviour in the scene, so the cost grows with the crystal count.
            // Returns at the first crystal that passes every filter.
            foreach (var crystal in UnityEngine.Object.FindObjectsOfType<CrystalBehaviour>())
            {
                if (crystal == null)
                    continue;
                var go = crystal.gameObject;
                if (except != null && go == except)
                    continue;
                if (!IsLocalAuth(go))
                    continue;
                if (requiredRes != null && !ResourceIdsMatch(requiredRes, go))
                    continue;
                if (((Vector2)go.transform.position - position).sqrMagnitude > MatchRadiusSq)
                    continue;
                return true;
            }
            return false;
        }

        public static GameObject FindLocalMarkedCrystalAt(Vector2 position, GameObject except = null, string requiredRes = null)
        {
            var crystals = UnityEngine.Object.FindObjectsOfType<CrystalBehaviour>();
            GameObject best = null;
            // Starts from the match radius, so only crystals inside it can win. The closest one is
            // kept, and on a tie the later one in the array wins because of the > test.
            float bestSq = MatchRadiusSq;
            for (int i = 0; i < crystals.Length; i++)
            {
                var crystal = crystals[i];
                if (crystal == null)
                    continue;
                var go = crystal.gameObject;
                if (except != null && go == except)
                    continue;
                if (!IsLocalAuth(go))
                    continue;
                if (requiredRes != null && !ResourceIdsMatch(requiredRes, go))
                    continue;
                float sq = ((Vector2)go.transform.position - position).sqrMagnitude;
                if (sq > bestSq)
                    continue;
                bestSq = sq;
                best = go;
            }
            return best;
        }

        public static bool TryDiscardReplica(SyncInfo si)
        {
            if (!Net.IsClient || si == null || si.go == null)
                return false;

            var replica = si.go;
            // Replicas already locally authored stay in place, unless that authority comes only
            // from the external markers.
            if (IsLocalAuth(replica) && !HasCustomStructuresCrystalAuth(replica))
                return false;

            string res = null;
            // Any exception while reading resourceId leaves res null, which turns off the resource
            // filter in the search.
            try
            {
                res = si.resourceId.Value;
            }
            catch
            {
                res = null;
            }

            var local = FindLocalMarkedCrystalAt(replica.transform.position, replica, res);
            if (local == null)
                return false;

            // The swap is delayed by one frame through a coroutine, and this method reports
            // success as soon as it is queued.
            Plugin.main.StartCoroutine(DiscardReplicaNextFrame(si, replica, local));
            return true;
        }

        private static IEnumerator DiscardReplicaNextFrame(SyncInfo si, GameObject replica, GameObject local)
        {
            yield return null;
            // If the local crystal was destroyed during the wait, nothing is rebound.
            if (si == null || local == null)
                yield break;

            if (replica != null)
            {
                try
                {
                    // The replica's registry entry is removed only while it still points at this
                    // SyncInfo, so a later record for the same object is not removed.
                    if (NetObjectRegistry.SyncRegistry.TryGetValue(replica, out var reg) && ReferenceEquals(reg, si))
                        NetObjectRegistry.SyncRegistry.Remove(replica);
                    if (replica.TryGetComponent<SyncInfoGameObjectTracker>(out var tracker))
                    {
                        tracker.syncInfo = null;
                        UnityEngine.Object.Destroy(tracker);
                    }
                    UnityEngine.Object.Destroy(replica);
                }
                catch (Exception ex)
                {
                    Plugin.log.LogWarning($"[CrystalLocalAuth] discard replica failed: {ex.Message}");
                }
            }

            // Moves the sync record to the local crystal, in the registry and in its tracker, then
            // marks it local and settled so no bag is applied or requested for it.
            si.go = local;
            NetObjectRegistry.SyncRegistry[local] = si;
            var localTracker = local.GetComponent<SyncInfoGameObjectTracker>()
                ?? local.AddComponent<SyncInfoGameObjectTracker>();
            localTracker.syncInfo = si;
            MarkLocal(local);
            MarkAuthoritySatisfied(si.syncId);
        }

        #endregion

        #region CSV effects

        public static List<CrystalEffect> CreateEffectsFromIds(byte[] effectIds)
        {
            var list = new List<CrystalEffect>();
            if (effectIds == null || effectIds.Length == 0)
                return list;
            // The effect maps are made ready before any lookup by id. Ids with no effect are
            // skipped, so the list can be shorter than the input.
            CrystalAuthority.EnsureEffectMapsPublic();
            for (int i = 0; i < effectIds.Length; i++)
            {
                var effect = CrystalAuthority.CreateEffectById(effectIds[i]);
                if (effect != null)
                    list.Add(effect);
            }
            return list;
        }

        public static List<CrystalEffect> CreateEffectsFromCsv(string raw)
        {
            var list = new List<CrystalEffect>();
            // Tokens are trimmed, empty ones are dropped, and repeats are skipped without regard
            // to case.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var names = (raw ?? string.Empty).Split(',');
            for (int n = 0; n < names.Length; n++)
            {
                string token = names[n].Trim();
                if (token.Length == 0 || !seen.Add(token))
                    continue;

                bool found = false;
                foreach (var pair in CrystalBehaviour.possibleEffects)
                {
                    // Each factory in possibleEffects builds an instance just to test its type
                    // name. The token "Gravity" matches a type named CrystalGravity in any case.
                    var effect = pair.Item1();
                    if (!string.Equals(effect.GetType().Name, "Crystal" + token, StringComparison.OrdinalIgnoreCase))
                        continue;
                    list.Add(effect);
                    found = true;
                    break;
                }
                if (!found)
                    Plugin.log.LogWarning($"[CrystalLocalAuth] Unknown crystal property '{token}'.");
            }
            return list;
        }

        /// <summary>
        /// The field is looked up by reflection once, on first use, and cached.
        /// </summary>
        private static FieldInfo CrystalEffectsField => _crystalEffectsField ??=
            AccessTools.Field(typeof(CrystalBehaviour), "effects");

        public static void AssignEffects(CrystalBehaviour crystal, List<CrystalEffect> effects)
        {
            if (crystal == null)
                return;
            // A null list becomes an empty one. The same list is then also written through the
            // reflected "effects" field.
            crystal.effects = effects ?? new List<CrystalEffect>();
            CrystalEffectsField?.SetValue(crystal, crystal.effects);
        }

        #endregion

        #region RPC receivers

        [ClientReceiver(253, true)]
        private static void Client_ReceiveBag(knetid a, NetDataReader reader)
        {
            var bytes = reader.GetBytesWithLength();
            if (bytes == null || bytes.Length < 4)
                return;

            // The sync id is read from a second reader over the bag's first bytes. The stored bag
            // still holds the full header.
            MyLiteNetLibExtensions.Get(new NetDataReader(bytes), out knetid syncId);
            StoreBag(syncId, bytes);

            // When the object is not registered yet, the bag stays cached for TryApplyCachedBag to
            // apply later.
            if (NetObjectRegistry.TryGetSyncInfo(syncId, out var si) && si != null && si.go != null)
                TryApplyBagToGo(si.go, syncId, bytes);
        }

        [ServerReceiver(254)]
        private static void Server_RequestBag(knetid clientId, NetDataReader reader)
        {
            MyLiteNetLibExtensions.Get(reader, out knetid syncId);
            // The reply goes only to the client that asked.
            ServerSendBagTo(syncId, new[] { clientId });
        }

        #endregion
    }
}
