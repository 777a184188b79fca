/*
 * Shares custom sprite skins between players in a multiplayer session. The local player's active
 * skin slot is packaged and then either uploaded by a client or stored and broadcast by the host,
 * and other players' packages are received, cached on disk and applied to their bodies. Tick
 * drives the whole flow every half second: it registers handlers once, samples the local skin,
 * asks the host for a manifest once body and world are ready, and retries applies that failed. The
 * host answers the full, request and fetch channels and pushes results on the apply and manifest
 * channels, so clients download only hashes missing from their cache. Skins, Pending and PlayerIds
 * are keyed by network ID and can hold the same package instance, so disposal happens only in
 * Store, Remove, ClearRemoteViews and Reset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using CUCoreLib.Networking;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Together;
using UnityEngine;

internal static class MpSkinSync {
    /// <summary>
    /// The host registers the full, request and fetch channels as sender-aware server handlers. The
    /// apply and manifest channels are client handlers that receive host broadcasts.
    /// </summary>
    private const string FullChannel = "spritereplacer.skin.full";
    private const string RequestChannel = "spritereplacer.skin.request";
    private const string ApplyChannel = "spritereplacer.skin.apply";
    private const string ManifestChannel = "spritereplacer.skin.manifest";
    private const string FetchChannel = "spritereplacer.skin.fetch";
    /// <summary>
    /// Created lazily by the Cache property, so the folder path and size limit are read on first
    /// use and not when the type loads.
    /// </summary>
    private static MpSkinCache _cache;
    /// <summary>
    /// Used by TakeSendSlot: the local player sends at most WireLimit packages inside any
    /// WireSeconds window, counted from the first send of that window.
    /// </summary>
    private const int WireLimit = 2;
    private const float WireSeconds = 1f;

    /// <summary>
    /// Latest accepted package per owner network ID. On the host it also supplies the manifest and
    /// fetch replies.
    /// </summary>
    private static readonly Dictionary<uint, MpSkinPackage> Skins = new Dictionary<uint, MpSkinPackage>();
    /// <summary>
    /// Packages stored but not yet applied to a body. An entry is often the same instance held in
    /// Skins, which is why disposal checks identity.
    /// </summary>
    private static readonly Dictionary<uint, MpSkinPackage> Pending = new Dictionary<uint, MpSkinPackage>();
    /// <summary>
    /// Owner network ID mapped to player ID. A missing entry is read as player 0 wherever a player
    /// ID is needed.
    /// </summary>
    private static readonly Dictionary<uint, uint> PlayerIds = new Dictionary<uint, uint>();
    /// <summary>
    /// Keyed by player ID, not network ID. It holds the content hash of that player's last stored
    /// package and is used to spot unchanged re-uploads.
    /// </summary>
    private static readonly Dictionary<uint, string> LastContent = new Dictionary<uint, string>();
    /// <summary>
    /// Network IDs whose apply has already been traced as waiting, so the pending-wait trace fires
    /// once per wait and not on every retry.
    /// </summary>
    private static readonly HashSet<uint> Waiting = new HashSet<uint>();
    private static readonly MpUploadPolicy UploadPolicy = new MpUploadPolicy();
    private static readonly MpRateLimiter UploadLimiter = new MpRateLimiter(8, 10f);
    private static readonly MpRateLimiter RequestLimiter = new MpRateLimiter(4, 10f);
    private static readonly MpRateLimiter FetchLimiter = new MpRateLimiter(4, 10f);
    /// <summary>
    /// Monotonic seconds since the type was initialised, used as the host's time base for the rate
    /// limiters instead of Unity's frame time.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static readonly MpCooldown Cooldown = new MpCooldown();
    private const float SampleSeconds = 1f;
    /// <summary>
    /// Sentinel meaning the cleared state was already sent. CurrentSignature always contains a
    /// colon and this value has none, so the two can never compare equal.
    /// </summary>
    private const string ClearedSignature = "\0cleared";
    private static bool _handlers;
    /// <summary>
    /// Set once the manifest request has gone out. It is cleared again by OnDownloadChanged, by a
    /// rejected rate-limited request and by Reset.
    /// </summary>
    private static bool _requested;
    /// <summary>
    /// Forces SampleLocalSkin to upload the same slot again even when the signature matches, and
    /// lets that upload bypass SkinLock.CanChangeLocal.
    /// </summary>
    private static bool _resend;
    private static string _lastSharedSlot;
    /// <summary>
    /// _sentSignature is the last signature the host acknowledged, or that the host itself
    /// broadcast. _pendingSignature holds a client's in-flight signature until OnUploadResponse
    /// commits it.
    /// </summary>
    private static string _sentSignature;
    private static string _pendingSignature;
    /// <summary>
    /// True while a client upload is waiting for its response. It blocks further sends from
    /// SampleLocalSkin.
    /// </summary>
    private static bool _awaiting;
    private static float _nextTick;
    private static float _nextSample;
    private static float _nextReapply;
    /// <summary>
    /// Set when the user picks a skin while a one-time change is available, and consumed by
    /// SkinLock.ConsumeChoice after the next successful client send.
    /// </summary>
    private static bool _manualChoice;
    private static SendWindow _localWire;

    /// <summary>
    /// Only reports a cooldown during an active multiplayer session. A cooldown left over after the
    /// session ends reads as inactive.
    /// </summary>
    internal static bool IsCoolingDown {
        get { return MpBody.IsActive && Cooldown.IsActive(Time.unscaledTime); }
    }

    internal static int CooldownSeconds {
        get { return IsCoolingDown ? Cooldown.RemainingSeconds(Time.unscaledTime) : 0; }
    }

    /// <summary>
    /// Float seconds from the stopwatch, which keeps running across sessions. Reset clears the
    /// limiters but does not restart this clock.
    /// </summary>
    private static float ServerTime {
        get { return (float)Clock.Elapsed.TotalSeconds; }
    }

    private static MpSkinCache Cache {
        get {
            // The size limit is widened to long before multiplying, so large megabyte settings
            // don't overflow int. For example, 512 becomes 536,870,912 bytes.
            if (_cache == null) {
                _cache = new MpSkinCache(
                    Path.Combine(SpriteReplacerPlugin.SpritesPath, "mp_cache"),
                    (long)SpriteReplacerPlugin.MaxSkinCacheMB * 1024L * 1024L);
            }
            return _cache;
        }
    }

    /// <summary>
    /// Returns whatever count Cache.Clear reports, and 0 if the cache cannot be created or cleared.
    /// </summary>
    internal static int ClearCache() {
        try { return Cache.Clear(); }
        catch (Exception e) { Log("cache clear failed: " + e.Message); return 0; }
    }

    /// <summary>
    /// Any failure, including failure to create the cache, is reported as 0 bytes.
    /// </summary>
    internal static long CacheBytes() {
        try { return Cache.TotalBytes(); }
        catch { return 0; }
    }

    /// <summary>
    /// Called after the user changes the local skin. It cancels any pending resend and records a
    /// manual choice only when a one-time change is allowed. Switching to the default slot
    /// withdraws the shared skin at once instead of waiting for the next sample.
    /// </summary>
    internal static void OnLocalSkinChanged() {
        _resend = false;
        if (SkinLock.CanChangeOnce) {
            _manualChoice = true;
        }
        SkinTrace.Event("local-changed", "slot=" + (SpriteReplacerPlugin.ActiveSlot ?? "-") + " default=" + (IsDefaultSlot(SpriteReplacerPlugin.ActiveSlot) ? 1 : 0) + " canChangeOnce=" + (SkinLock.CanChangeOnce ? 1 : 0) + " " + SkinTrace.SlotSummary(SpriteReplacerPlugin.ActiveSlot, SpriteReplacerPlugin.LoadedSprites, SpriteReplacerPlugin.ActiveSpecies));
        if (IsDefaultSlot(SpriteReplacerPlugin.ActiveSlot)) {
            DropSharedLocal();
        }
    }

    private static bool IsDefaultSlot(string slot) {
        return SpriteReplacerPlugin.IsDefaultSlotName(slot);
    }

    /// <summary>
    /// Returns replacement sprites for a remote body, or null for a local body, a body without a
    /// network ID, or a body with no matching package. Stored packages are checked before pending
    /// ones, and only non-empty sprite sets whose species fits the body are used, with species
    /// aliases added.
    /// </summary>
    internal static IReadOnlyDictionary<string, Sprite> SpritesForBody(Body body) {
        if (body == null || !MpBody.IsActive || MpBody.CanApply(body)) { return null; }
        uint network = MpBody.GetNetworkIdForBody(body);
        if (network == 0) { return null; }
        MpSkinPackage package;
        if (Skins.TryGetValue(network, out package) && package != null
            && package.Sprites != null && package.Sprites.Count > 0
            && PackageMatchesBody(package, body)) {
            return SpeciesAliases.WithAliases(package.Sprites, package.Species);
        }
        if (Pending.TryGetValue(network, out package) && package != null
            && package.Sprites != null && package.Sprites.Count > 0
            && PackageMatchesBody(package, body)) {
            return SpeciesAliases.WithAliases(package.Sprites, package.Species);
        }
        return null;
    }

    /// <summary>
    /// A species outside 0 to 2 on either side counts as a match. Package 1 on body 2 gives false,
    /// while package 1 on body 5 gives true.
    /// </summary>
    private static bool PackageMatchesBody(MpSkinPackage package, Body body) {
        if (package == null || body == null) { return false; }
        int species = package.Species;
        int bodySpecies = body.charType;
        if (species < 0 || species > 2 || bodySpecies < 0 || bodySpecies > 2) {
            return true;
        }
        return species == bodySpecies;
    }

    /// <summary>
    /// Follows the same lookup order as SpritesForBody but does not require the package to contain
    /// sprites. It returns the package's coloured-wound set as it is.
    /// </summary>
    internal static HashSet<string> ColoredWoundSpritesForBody(Body body) {
        if (body == null || !MpBody.IsActive || MpBody.CanApply(body)) { return null; }
        uint network = MpBody.GetNetworkIdForBody(body);
        if (network == 0) { return null; }
        MpSkinPackage package;
        if (Skins.TryGetValue(network, out package) && package != null && PackageMatchesBody(package, body)) {
            return package.ColoredWoundSprites;
        }
        if (Pending.TryGetValue(network, out package) && package != null && PackageMatchesBody(package, body)) {
            return package.ColoredWoundSprites;
        }
        return null;
    }

    /// <summary>
    /// Marks both signatures as cleared, so SampleLocalSkin won't send another clear while the
    /// default slot stays active. Recording "default" as the last shared slot means a later resend
    /// check won't match a real slot.
    /// </summary>
    internal static void DropSharedLocal() {
        SkinTrace.Event("drop-shared-local", "prevShared=" + (_lastSharedSlot ?? "-") + " sentSig=" + (_sentSignature ?? "-"));
        _sentSignature = ClearedSignature;
        _pendingSignature = ClearedSignature;
        _awaiting = false;
        _resend = false;
        _lastSharedSlot = "default";
        ClearLocalSkin();
        SkinLock.HasLocalSkin = false;
    }

    /// <summary>
    /// Rebuilds the upload policy after the lock state changes. Every player who already has stored
    /// content is marked as seen, so they aren't treated as first-time uploaders.
    /// </summary>
    internal static void OnLockChanged() {
        UploadPolicy.Clear();
        foreach (uint owner in LastContent.Keys) {
            UploadPolicy.MarkSeen(owner);
        }
    }

    internal static void OnShareChanged() {
        if (!MpBody.IsActive) { return; }
        ShareChangedCore();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void ShareChangedCore() {
        // Turning sharing on drops the sent signature so the next sample uploads again. A resend
        // is forced only when the active slot is the one shared before, which lets it pass the
        // change lock. Turning sharing off records the current signature as sent and withdraws the
        // skin from other players.
        if (SpriteReplacerPlugin.ShareSkins) {
            _sentSignature = null;
            _resend = !string.IsNullOrEmpty(_lastSharedSlot)
                && string.Equals(_lastSharedSlot, SpriteReplacerPlugin.ActiveSlot, StringComparison.Ordinal);
        } else {
            _sentSignature = CurrentSignature();
            _resend = false;
            ClearLocalSkin();
        }
    }

    internal static void OnDownloadChanged() {
        if (!MpBody.IsActive) { return; }
        // Turning downloads off removes remote skins from view. Turning them on lets Tick ask for
        // the manifest again and applies anything already pending.
        if (!SpriteReplacerPlugin.DownloadSkins) {
            ClearRemoteViews();
        } else {
            _requested = false;
            ApplyPending();
        }
    }

    /// <summary>
    /// The host removes its own entry and tells clients directly. A client sends a clear flag on
    /// the full channel, which OnServerFull handles before rate limiting.
    /// </summary>
    private static void ClearLocalSkin() {
        uint network;
        uint player;
        if (!MpBody.TryGetLocalIds(out network, out player)) { return; }
        if (MpBody.IsHost) {
            Remove(network, player);
            BroadcastClear(network, player);
        } else {
            SendClear(network, player);
        }
        SkinLock.HasLocalSkin = false;
    }

    private static void SendClear(uint network, uint player) {
        try {
            JObject payload = new JObject { ["clientId"] = network, ["playerId"] = player, ["clear"] = true };
            MultiplayerApi.RequestServer(FullChannel, payload, OnUploadResponse);
        } catch (Exception e) {
            Log("clear request failed: " + e.Message);
        }
    }

    private static void BroadcastClear(uint network, uint player) {
        try {
            JObject payload = new JObject { ["clientId"] = network, ["playerId"] = player, ["clear"] = true };
            MultiplayerApi.Broadcast(ApplyChannel, payload, false, true);
        } catch (Exception e) {
            Log("clear broadcast failed: " + e.Message);
        }
    }

    /// <summary>
    /// Runs at most every 0.5 s of unscaled time. Leaving multiplayer resets every piece of state
    /// on each call until a session is active again.
    /// </summary>
    internal static void Tick() {
        if (!MpBody.IsActive) { Reset(); return; }
        if (Time.unscaledTime < _nextTick) { return; }
        _nextTick = Time.unscaledTime + 0.5f;
        // Handlers are registered lazily here because the multiplayer layer must be active first.
        // Reset clears the flag so a new session registers again.
        EnsureHandlers();

        uint network;
        uint player;
        if (!MpBody.TryGetLocalIds(out network, out player)) { return; }

        if (Time.unscaledTime >= _nextSample) {
            _nextSample = Time.unscaledTime + SampleSeconds;
            SampleLocalSkin(network, player);
        }

        // Requests and applies wait until the local body is fully built and the world has been
        // generated.
        bool ready = MpBody.HasLocalBody
            && MpBody.IsBodyFullyReady(ResolveLocalBodySafe())
            && SharedMain.LocalWorldIsGenerated;
        // Only a pure client requests the manifest, once per session, and never during a
        // rate-limit cooldown.
        if (!_requested && ready && !IsCoolingDown && SpriteReplacerPlugin.DownloadSkins && MpBody.IsClient && !MpBody.IsHost) {
            _requested = true;
            SkinTrace.Event("request-existing", SkinTrace.Ids(network, player) + " " + SkinTrace.BodyState(ResolveLocalBodySafe()) + " skinsStored=" + Skins.Count + " pending=" + Pending.Count);
            RequestExistingSkins(network);
        }

        if (ready) { ApplyPending(); }

        // Every 3 s all stored remote skins are reapplied, to catch bodies rebuilt without a ready
        // event. Any failure is queued in Pending so ApplyPending retries it.
        if (ready && Time.unscaledTime >= _nextReapply) {
            _nextReapply = Time.unscaledTime + 3f;
            if (SpriteReplacerPlugin.DownloadSkins) {
                foreach (KeyValuePair<uint, MpSkinPackage> pair in Skins) {
                    if (pair.Key != network) {
                        uint playerId;
                        uint applyPlayer = (uint)(PlayerIds.TryGetValue(pair.Key, out playerId) ? playerId : 0);
                        if (!MpBody.ApplyRemoteSkin(pair.Key, applyPlayer, pair.Value.Sprites, pair.Value.SetName, pair.Value.Species)) {
                            Pending[pair.Key] = pair.Value;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns null both when there is no local body and when the lookup throws.
    /// </summary>
    private static Body ResolveLocalBodySafe() {
        try {
            Body body;
            if (MultiplayerApi.TryGetLocalBody(out body)) {
                return body;
            }
        } catch { }
        return null;
    }

    /// <summary>
    /// Called when a body part finishes building. A local body gets the loaded sprites again. A
    /// remote body with no stored package is reset to stock sprites so it doesn't keep stale ones,
    /// and one with a package gets that package applied.
    /// </summary>
    internal static void OnBodyPartReady(Body body) {
        if (body == null || !MpBody.IsActive || !SpriteReplacerPlugin.DownloadSkins) {
            return;
        }
        bool local = MpBody.CanApply(body);
        uint network = MpBody.GetNetworkIdForBody(body);
        SkinTrace.Event("body-part-ready", "local=" + (local ? 1 : 0) + " net=" + network + " " + SkinTrace.BodyState(body) + " pending=" + Pending.Count + " hasPackage=" + (network != 0 && Skins.ContainsKey(network) ? 1 : 0));
        if (local) {
            SpriteReplacerPlugin.SyncSpeciesCache();
            MpBody.ApplyLocalSkin(SpriteReplacerPlugin.LoadedSprites);
            return;
        }
        if (network == 0) {
            SkinTrace.Event("body-part-ready-noid", SkinTrace.BodyState(body));
            return;
        }
        MpSkinPackage package;
        if (!Skins.TryGetValue(network, out package) || package == null) {
            MpBody.ResetBodyToStock(body);
            SkinTrace.Event("body-part-ready-stock", "net=" + network + " " + SkinTrace.BodyState(body));
            return;
        }
        // Queued as pending before the apply attempt, so a failed apply is retried by
        // ApplyPending. A success removes it again.
        Pending[network] = package;
        uint playerId;
        uint player = (uint)(PlayerIds.TryGetValue(network, out playerId) ? playerId : 0);
        if (MpBody.ApplyRemoteSkin(network, player, package.Sprites, package.SetName, package.Species)) {
            Pending.Remove(network);
            Waiting.Remove(network);
        }
        SkinTrace.NoteDefaultLeak("body-part-ready", body);
    }

    /// <summary>
    /// After a limb rebuild, a local body is re-skinned only when its binding reports renderers
    /// without sprites. Remote bodies get their stored package applied, and a missing ID or package
    /// is traced as a problem.
    /// </summary>
    internal static void OnLimbRebuilt(Body body) {
        if (body == null || !MpBody.IsActive || !SpriteReplacerPlugin.DownloadSkins) { return; }
        if (MpBody.CanApply(body)) {
            BodySkinBinding binder = body.GetComponent<BodySkinBinding>();
            int missing = binder != null ? binder.CountMissingRenderers() : 0;
            if (missing <= 0) { return; }
            SkinTrace.Event("rebind-local-limb", "missing=" + missing + " " + SkinTrace.BodyState(body));
            MpBody.ApplyLocalSkin(SpriteReplacerPlugin.LoadedSprites);
            return;
        }
        uint network = MpBody.GetNetworkIdForBody(body);
        if (network == 0) {
            SkinTrace.Problem("limb-rebuilt-noid " + body.GetInstanceID(), SkinTrace.BodyState(body));
            return;
        }
        MpSkinPackage package;
        if (!Skins.TryGetValue(network, out package) || package == null) {
            SkinTrace.Problem("limb-rebuilt-nopackage " + body.GetInstanceID(), "net=" + network + " " + SkinTrace.BodyState(body));
            return;
        }
        uint playerId;
        uint player = (uint)(PlayerIds.TryGetValue(network, out playerId) ? playerId : 0);
        SkinTrace.Event("limb-rebuilt", SkinTrace.Ids(network, player) + " " + SkinTrace.BodyState(body));
        if (MpBody.ApplyRemoteSkin(network, player, package.Sprites, package.SetName, package.Species)) {
            Pending.Remove(network);
            Waiting.Remove(network);
        }
    }

    /// <summary>
    /// The reply goes to OnSyncResponse. The manifest itself arrives separately as a broadcast on
    /// the manifest channel.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void RequestExistingSkins(uint localNetwork) {
        try {
            JObject payload = new JObject { ["clientId"] = localNetwork };
            MultiplayerApi.RequestServer(RequestChannel, payload, OnSyncResponse);
        } catch (Exception e) {
            Log("request failed: " + e.Message);
        }
    }

    /// <summary>
    /// _handlers is set even when registration throws, so a failed attempt is not repeated every
    /// tick. Only Reset allows another try.
    /// </summary>
    private static void EnsureHandlers() {
        if (_handlers) { return; }
        try {
            RegisterSenderHandler(FullChannel, OnServerFull);
            RegisterSenderHandler(RequestChannel, OnServerRequest);
            RegisterSenderHandler(FetchChannel, OnServerFetch);
            MultiplayerApi.RegisterClientHandler(ApplyChannel, OnClientApply);
            MultiplayerApi.RegisterClientHandler(ManifestChannel, OnClientManifest);
            MultiplayerApi.RegisterClientHandler("spritereplacer.skin.lock", SkinLock.ApplyRemote);
            ScavPlayer.OnPlayerLeft += OnPlayerLeft;
            Log("handlers registered.");
        } catch (Exception e) {
            Log("handler registration failed: " + e);
        }
        _handlers = true;
    }

    private static void RegisterSenderHandler(string channel, Func<uint, JToken, JToken> handler) {
        // payload.clientId comes from the client and can be any value.
        // Only the transport ID knows which player really sent the request.
        try {
            // Looks up a non-public overload whose handler receives the transport sender ID along
            // with the payload.
            System.Reflection.MethodInfo method = typeof(MultiplayerBridge).GetMethod(
                "RegisterServerHandler",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static,
                null,
                new Type[] { typeof(string), typeof(Func<uint, JToken, JToken>) },
                null);
            if (method != null) {
                method.Invoke(null, new object[] { channel, handler });
                Log("sender-aware handler registered for " + channel + ".");
                return;
            }
        } catch (Exception e) {
            Log("sender handler failed for " + channel + ": " + e.Message);
        }

        // Fallback when the overload is missing: the handler gets sender 0, which every server
        // handler treats as unknown and replaces with the payload's own IDs.
        MultiplayerApi.RegisterServerHandler(channel, token => handler(0, token));
        Log("sender-aware handler missing for " + channel + ". Using the payload client ID.");
    }

    /// <summary>
    /// Host side of an upload or clear. It checks the owner, handles clears, applies the rate limit
    /// and the lock policy, then caches, stores and applies the skin locally and rebroadcasts it to
    /// all clients. The reply tells the sender whether its one-time change was granted and whether
    /// a cooldown applies.
    /// </summary>
    private static JToken OnServerFull(uint sender, JToken token) {
        try {
            JObject payload = token as JObject;
            if (payload == null) { return new JValue("bad"); }
            uint claimed = ReadUInt(payload, "playerId");
            // With a known sender, the claimed player ID must equal it. With sender 0, the claim
            // is taken as it stands.
            if (sender != 0 && claimed != sender) {
                Log("rejected skin: claimed player " + claimed + ", sender " + sender + ".");
                return new JValue("bad owner");
            }
            uint payloadNetwork = ReadUInt(payload, "clientId");
            uint playerId = sender != 0 ? sender : claimed;
            if (payloadNetwork == 0 || playerId == 0) { return new JValue("bad owner"); }
            // The network ID in the payload must belong to the sending player. This check runs
            // only when the transport supplied a sender.
            if (sender != 0 && !MpBody.PlayerMatchesNetwork(payloadNetwork, playerId)) {
                Log("rejected skin: network " + payloadNetwork + " does not match player " + playerId + ".");
                return new JValue("bad owner");
            }
            // Writes back the parsed value, so the rebroadcast carries a normalised unsigned ID.
            payload["clientId"] = payloadNetwork;
            // A clear is handled before the rate limiter, so withdrawing a skin is never
            // throttled.
            if (payload.Value<bool?>("clear") == true) {
                Remove(payloadNetwork, playerId);
                MultiplayerApi.Broadcast(ApplyChannel, payload, false, true);
                Log("cleared skin from client " + payloadNetwork + ".");
                return SkinLock.Payload(false, 0f, 0);
            }
            // A result may be allowed, or refused with AcceptOnce set: that request still goes
            // through, but the cooldown and strike count are returned so the client starts
            // waiting.
            MpRateLimiter.Result rate = UploadLimiter.Check(playerId, ServerTime);
            if (!rate.Allowed && !rate.AcceptOnce) {
                Log("rate limited upload from player " + playerId + " for " + rate.RetryIn.ToString("0") + "s, strike " + rate.Strikes + ".");
                return SkinLock.Payload(false, rate.RetryIn, rate.Strikes);
            }
            if (rate.AcceptOnce) {
                Log("rate limit tripped for player " + playerId + " for " + rate.RetryIn.ToString("0") + "s, strike " + rate.Strikes + ".");
            }
            MpSkinPackage package = Parse(payload);
            if (package == null) {
                return new JValue("reject");
            }
            // An upload whose content hash equals this player's last stored one is accepted
            // without consulting the lock policy.
            bool sameAsLast = !string.IsNullOrEmpty(package.ContentHash)
                && LastContent.TryGetValue(playerId, out string stored)
                && string.Equals(stored, package.ContentHash, StringComparison.OrdinalIgnoreCase);
            MpUploadPolicy.Decision decision = sameAsLast ? MpUploadPolicy.Decision.Accept : UploadPolicy.Check(playerId, SkinLock.IsLocked, HasStoredSkin(playerId));
            if (decision == MpUploadPolicy.Decision.Reject) {
                package.Dispose();
                Log("rejected locked skin from player " + playerId + ".");
                return SkinLock.Payload(false, 0f, 0);
            }
            // Tells the client that its change counted as the one allowed under the lock. An
            // unchanged re-upload or an unlocked session never grants it.
            bool allow = SkinLock.IsLocked && !sameAsLast && decision == MpUploadPolicy.Decision.Accept;
            // The host caches the zip only when it downloads skins itself, but it always stores
            // the package so it can serve manifests.
            if (SpriteReplacerPlugin.DownloadSkins) {
                Cache.Store(package.Hash, package.Zip);
            }
            Store(payloadNetwork, playerId, package);
            SkinTrace.Event("host-store", SkinTrace.Ids(payloadNetwork, playerId) + " allow=" + (allow ? 1 : 0) + " same=" + (sameAsLast ? 1 : 0) + " " + SkinTrace.PackageSummary(package));
            if (SpriteReplacerPlugin.DownloadSkins) {
                MpBody.ApplyRemoteSkin(payloadNetwork, playerId, package.Sprites, package.SetName, package.Species);
            }
            // Rebroadcasts the original payload, zip included, to every client. Receivers that
            // already hold this hash skip it.
            MultiplayerApi.Broadcast(ApplyChannel, payload, false, true);
            if (rate.AcceptOnce) {
                return SkinLock.Payload(allow, rate.RetryIn, rate.Strikes, true);
            }
            return SkinLock.Payload(allow, 0f, 0);
        } catch (Exception e) {
            Log("server full failed: " + e);
            return new JValue("error");
        }
    }

    /// <summary>
    /// Host side of a manifest request. It rate-limits by requester, makes sure the host's own skin
    /// is listed, and broadcasts one entry per stored owner to all clients, not just the requester.
    /// The reply reports whether the requester still has an allowance under the lock.
    /// </summary>
    private static JToken OnServerRequest(uint sender, JToken token) {
        try {
            JObject payload = token as JObject;
            uint requester = RequesterId(sender, payload);
            if (requester == 0) { return new JValue("bad"); }
            MpRateLimiter.Result rate = RequestLimiter.Check(requester, ServerTime);
            if (!rate.Allowed && !rate.AcceptOnce) {
                Log("rate limited request from player " + requester + " for " + rate.RetryIn.ToString("0") + "s, strike " + rate.Strikes + ".");
                return SkinLock.Payload(false, rate.RetryIn, rate.Strikes);
            }
            // Without this step the host's own skin could be absent from Skins, because the host
            // never receives its own upload broadcast.
            EnsureLocalPackage();
            JArray manifest = new JArray();
            foreach (KeyValuePair<uint, MpSkinPackage> pair in Skins) {
                uint playerId;
                uint player = (uint)(PlayerIds.TryGetValue(pair.Key, out playerId) ? playerId : 0);
                manifest.Add(new JObject {
                    ["clientId"] = pair.Key,
                    ["playerId"] = player,
                    ["hash"] = pair.Value.Hash,
                    ["setName"] = pair.Value.SetName,
                    ["species"] = pair.Value.Species,
                });
            }
            JObject response = new JObject { ["skins"] = manifest };
            MultiplayerApi.Broadcast(ManifestChannel, response, false, true);
            bool allow = SkinLock.IsLocked && UploadPolicy.HasAllowance(requester);
            SkinTrace.Event("host-manifest", "requester=" + requester + " entries=" + manifest.Count + " allow=" + (allow ? 1 : 0));
            if (rate.AcceptOnce) {
                return SkinLock.Payload(allow, rate.RetryIn, rate.Strikes, true);
            }
            return SkinLock.Payload(allow, 0f, 0);
        } catch (Exception e) {
            Log("server request failed: " + e);
            return new JValue("error");
        }
    }

    /// <summary>
    /// Host side of a fetch. Each requested hash that is well formed and not a repeat, ignoring
    /// case, is matched against every stored package, and each match is rebroadcast on the apply
    /// channel. Two owners sharing one hash are both sent, so "sent" can exceed the number of
    /// hashes.
    /// </summary>
    private static JToken OnServerFetch(uint sender, JToken token) {
        try {
            JObject payload = token as JObject;
            uint requester = RequesterId(sender, payload);
            if (requester == 0) { return new JValue("bad"); }
            MpRateLimiter.Result rate = FetchLimiter.Check(requester, ServerTime);
            if (!rate.Allowed && !rate.AcceptOnce) {
                Log("rate limited fetch from player " + requester + " for " + rate.RetryIn.ToString("0") + "s, strike " + rate.Strikes + ".");
                return SkinLock.Payload(false, rate.RetryIn, rate.Strikes);
            }
            JArray hashes = payload["hashes"] as JArray;
            HashSet<string> unique = new HashSet<string>();
            int sent = 0;
            if (hashes != null) {
                foreach (JToken entry in hashes) {
                    string hash = entry == null ? null : entry.Value<string>();
                    if (!MpSkinCache.IsHash(hash)) { continue; }
                    if (!unique.Add(hash.ToLowerInvariant())) { continue; }
                    foreach (KeyValuePair<uint, MpSkinPackage> pair in Skins) {
                        if (!string.Equals(pair.Value.Hash, hash, StringComparison.OrdinalIgnoreCase)) { continue; }
                        uint playerId;
                        uint player = (uint)(PlayerIds.TryGetValue(pair.Key, out playerId) ? playerId : 0);
                        MultiplayerApi.Broadcast(ApplyChannel, ToPayload(pair.Value, pair.Key, player), false, true);
                        sent++;
                    }
                }
            }
            Log("sent " + sent + " cached skins to player " + requester + ".");
            if (rate.AcceptOnce) {
                return SkinLock.Payload(false, rate.RetryIn, rate.Strikes, true);
            }
            return SkinLock.Payload(false, 0f, 0);
        } catch (Exception e) {
            Log("fetch failed: " + e);
            return new JValue("error");
        }
    }

    // The host's own scavenger never receives the network broadcast for its own skin.
    private static void EnsureLocalPackage() {
        if (!MultiplayerApi.IsHost) { return; }
        uint network;
        uint player;
        if (!SpriteReplacerPlugin.ShareSkins) { return; }
        if (!MpBody.TryGetLocalIds(out network, out player)) { return; }
        if (!SharedMain.LocalWorldIsGenerated || !MpBody.HasLocalBody) {
            return;
        }
        // An existing entry is kept. Later skin changes reach Skins through SampleLocalSkin's
        // Store, not through this method.
        if (Skins.ContainsKey(network)) { return; }
        if (IsDefaultSlot(SpriteReplacerPlugin.ActiveSlot)) { return; }
        MpSkinPackage package = MpSkinPackage.FromSlot(SpriteReplacerPlugin.ActiveSlot);
        if (package == null) {
            SkinTrace.Event("ensure-local-fail", SkinTrace.Ids(network, player) + " slot=" + (SpriteReplacerPlugin.ActiveSlot ?? "-"));
            return;
        }
        Skins[network] = package;
        PlayerIds[network] = player;
        LastContent[player] = package.ContentHash;
        SkinTrace.Event("ensure-local", SkinTrace.Ids(network, player) + " " + SkinTrace.PackageSummary(package));
    }

    /// <summary>
    /// Client side of the apply broadcast. Broadcasts about the local client are ignored. A clear
    /// removes the owner's entry, and a package whose hash is already stored for that owner is
    /// skipped before the zip is decoded. Any other package is cached on disk, stored and applied.
    /// </summary>
    private static void OnClientApply(JToken token) {
        try {
            JObject payload = token as JObject;
            if (payload == null) { return; }
            if (!SpriteReplacerPlugin.DownloadSkins) { return; }
            uint ownerNetwork = ReadUInt(payload, "clientId");
            uint ownerPlayer = ReadUInt(payload, "playerId");
            if (ownerNetwork == MpBody.LocalClientId) { return; }
            if (payload.Value<bool?>("clear") == true) {
                SkinTrace.Event("recv-clear", SkinTrace.Ids(ownerNetwork, ownerPlayer));
                Remove(ownerNetwork, ownerPlayer);
                return;
            }
            string hash = payload.Value<string>("hash") ?? string.Empty;
            if (MpSkinCache.IsHash(hash) && Skins.TryGetValue(ownerNetwork, out MpSkinPackage current)
                && string.Equals(current.Hash, hash, StringComparison.OrdinalIgnoreCase)) {
                SkinTrace.Event("recv-same", SkinTrace.Ids(ownerNetwork, ownerPlayer) + " hash=" + (hash.Length > 8 ? hash.Substring(0, 8) : hash));
                return;
            }
            MpSkinPackage package = Parse(payload);
            if (package == null) {
                SkinTrace.Event("recv-parse-fail", SkinTrace.Ids(ownerNetwork, ownerPlayer) + " hash=" + (hash ?? "-"));
                return;
            }
            Cache.Store(package.Hash, package.Zip);
            Store(ownerNetwork, ownerPlayer, package);
            SkinTrace.Event("recv-apply", SkinTrace.Ids(ownerNetwork, ownerPlayer) + " " + SkinTrace.PackageSummary(package));
            ApplyPending();
        } catch (Exception e) {
            Log("client apply failed: " + e);
        }
    }

    /// <summary>
    /// Compares each manifest entry with stored packages and the disk cache. Entries for the local
    /// client, without an ID or with a malformed hash are skipped. Cache hits are restored without
    /// network traffic, and the remaining hashes are requested from the host in one fetch.
    /// </summary>
    private static void OnClientManifest(JToken token) {
        try {
            if (!SpriteReplacerPlugin.DownloadSkins) { return; }
            JObject response = token as JObject;
            JArray entries = response?["skins"] as JArray;
            if (entries == null) { return; }
            uint localNetwork;
            uint localPlayer;
            if (!MpBody.TryGetLocalIds(out localNetwork, out localPlayer)) { return; }
            JArray missing = new JArray();
            HashSet<string> unique = new HashSet<string>();
            int cached = 0;
            foreach (JToken entry in entries) {
                JObject info = entry as JObject;
                if (info == null) { continue; }
                uint network = ReadUInt(info, "clientId");
                uint player = ReadUInt(info, "playerId");
                string hash = info.Value<string>("hash") ?? string.Empty;
                string setName = info.Value<string>("setName") ?? string.Empty;
                if (network == 0 || network == localNetwork || !MpSkinCache.IsHash(hash)) { continue; }
                if (Skins.TryGetValue(network, out MpSkinPackage current)
                    && string.Equals(current.Hash, hash, StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                // A cached zip that fails to load is deleted, and the entry falls through so its
                // hash gets fetched again.
                if (Cache.TryRead(hash, out byte[] bytes)) {
                    MpSkinPackage restored = MpSkinPackage.FromZip(bytes, hash, setName);
                    if (restored != null) {
                        restored.Species = ClampSpecies(info.Value<int?>("species") ?? 0);
                        Store(network, player, restored);
                        cached++;
                        continue;
                    }
                    Cache.Remove(hash);
                }
                string key = hash.ToLowerInvariant();
                if (!unique.Add(key)) { continue; }
                // Each fetch lists at most 96 distinct hashes. Hashes beyond that are not
                // requested for this manifest.
                if (missing.Count < 96) { missing.Add(hash); }
            }
            ApplyPending();
            if (missing.Count > 0) { RequestMissing(missing, localNetwork); }
            SkinTrace.Event("manifest", "entries=" + entries.Count + " cached=" + cached + " missing=" + missing.Count + " stored=" + Skins.Count + " pending=" + Pending.Count);
        } catch (Exception e) {
            Log("client manifest failed: " + e);
        }
    }

    private static void RequestMissing(JArray hashes, uint localNetwork) {
        try {
            JObject request = new JObject {
                ["clientId"] = localNetwork,
                ["hashes"] = hashes,
            };
            MultiplayerApi.RequestServer(FetchChannel, request, OnFetchResponse);
        } catch (Exception e) {
            Log("fetch request failed: " + e.Message);
        }
    }

    /// <summary>
    /// The fetched skins arrive as apply broadcasts, so the reply is only logged.
    /// </summary>
    private static void OnFetchResponse(JToken token) {
        if (token == null) { return; }
        Log("fetch response: " + token);
    }

    /// <summary>
    /// The manifest request reply carries lock state and possibly a rate limit. A rejected request
    /// re-arms the request in SetCooldown.
    /// </summary>
    private static void OnSyncResponse(JToken token) {
        SkinLock.ApplyRemote(token);
        HandleRateLimit(token, true);
        Log("sync response: " + (token == null ? "null" : token.ToString()));
    }

    /// <summary>
    /// Any upload reply ends the wait. A string reply such as "bad owner", "reject" or "error"
    /// still commits the pending signature, so the same skin is not re-sent until the slot or
    /// sprite count changes.
    /// </summary>
    private static void OnUploadResponse(JToken token) {
        _awaiting = false;
        if (token != null && token.Type == JTokenType.String) {
            string text = token.Value<string>();
            Log("upload response: " + text);
            // "busy" keeps the new signature unsent so the next sample retries.
            if (text != "busy") {
                _sentSignature = _pendingSignature;
            }
            return;
        }
        // An object reply is the lock payload built by SkinLock.Payload, which may include a
        // cooldown.
        _sentSignature = _pendingSignature;
        SkinLock.ApplyRemote(token);
        HandleRateLimit(token, false);
    }

    /// <summary>
    /// Starts a cooldown only when the reply has a positive retryIn. For example, {"retryIn": 12.4}
    /// without strikes gives a 12.4 s cooldown with strikes defaulting to 1.
    /// </summary>
    private static void HandleRateLimit(JToken token, bool retryRequest) {
        JObject response = token as JObject;
        JToken retryIn = response?["retryIn"];
        if (retryIn == null) { return; }
        float seconds = retryIn.Value<float>();
        if (seconds <= 0f) { return; }
        int strikes = response["strikes"] == null ? 1 : response["strikes"].Value<int>();
        bool accepted = response["accepted"] != null && response["accepted"].Value<bool>();
        SetCooldown(seconds, strikes, retryRequest, accepted);
    }

    /// <summary>
    /// A refused manifest request clears _requested so Tick asks again once the cooldown ends. An
    /// accepted request does not. The announcement marks the upload as accepted only for an upload
    /// that went through despite tripping the limit.
    /// </summary>
    private static void SetCooldown(float seconds, int strikes, bool retryRequest, bool accepted) {
        Cooldown.Set(Time.unscaledTime, seconds);
        if (retryRequest && !accepted) { _requested = false; }
        int shown = Cooldown.RemainingSeconds(Time.unscaledTime);
        SkinLock.AnnounceRateLimit(shown, strikes, accepted && !retryRequest);
        SkinMenuUI.RefreshLockUi();
        Log("rate limited for " + shown + "s (strike " + strikes + ", accepted=" + accepted + ").");
    }

    /// <summary>
    /// Decodes the base64 zip and builds a package. Bad base64 or a package that fails to load
    /// gives null, and the species is clamped to 0 to 2.
    /// </summary>
    private static MpSkinPackage Parse(JObject payload) {
        string hash = payload.Value<string>("hash") ?? string.Empty;
        string setName = payload.Value<string>("setName") ?? string.Empty;
        string encoded = payload.Value<string>("zip") ?? string.Empty;
        byte[] data;
        try {
            data = Convert.FromBase64String(encoded);
        } catch (FormatException) {
            return null;
        }
        MpSkinPackage package = MpSkinPackage.FromZip(data, hash, setName);
        if (package == null) { return null; }
        package.Species = ClampSpecies(payload.Value<int?>("species") ?? 0);
        return package;
    }

    /// <summary>
    /// Out-of-range values fall back to 0. For example, 5 and -1 both become 0, while 2 stays 2.
    /// </summary>
    private static int ClampSpecies(int species) {
        return species >= 0 && species <= 2 ? species : 0;
    }

    /// <summary>
    /// The result says whether the request could be sent. The package is disposed by the caller
    /// after this returns.
    /// </summary>
    private static bool SendToServer(MpSkinPackage package, uint localNetwork, uint localPlayer) {
        bool sent = MultiplayerApi.RequestServer(FullChannel, ToPayload(package, localNetwork, localPlayer), OnUploadResponse);
        Log("sent local skin (" + package.SetName + ") network=" + localNetwork + " player=" + localPlayer + " result=" + sent + ".");
        return sent;
    }

    private static void Broadcast(MpSkinPackage package, uint localNetwork, uint localPlayer) {
        MultiplayerApi.Broadcast(ApplyChannel, ToPayload(package, localNetwork, localPlayer), false, true);
        Log("broadcast local skin (" + package.SetName + ") network=" + localNetwork + " player=" + localPlayer + ".");
    }

    /// <summary>
    /// Removes remote skins from all bodies. A host keeps its packages because it must still answer
    /// manifests and fetches. A client disposes each distinct package once, then empties all four
    /// owner maps.
    /// </summary>
    private static void ClearRemoteViews() {
        foreach (KeyValuePair<uint, MpSkinPackage> pair in Skins) {
            if (pair.Key == MpBody.LocalClientId) { continue; }
            uint playerId;
            uint player = (uint)(PlayerIds.TryGetValue(pair.Key, out playerId) ? playerId : 0);
            MpBody.ClearRemoteSkin(pair.Key, player);
        }
        if (MpBody.IsHost) { return; }
        HashSet<MpSkinPackage> packages = new HashSet<MpSkinPackage>(Skins.Values);
        foreach (MpSkinPackage package in Pending.Values) {
            packages.Add(package);
        }
        foreach (MpSkinPackage package in packages) {
            package.Dispose();
        }
        Skins.Clear();
        Pending.Clear();
        PlayerIds.Clear();
        Waiting.Clear();
    }

    /// <summary>
    /// Owners are collected first because Remove edits PlayerIds, which cannot change during its
    /// own enumeration. The local player is never removed here.
    /// </summary>
    private static void OnPlayerLeft(ScavPlayer leaving) {
        uint player = MpBody.KnetToUInt(leaving.playerId);
        if (player == 0 || player == MpBody.LocalPlayerId) { return; }
        List<uint> owners = new List<uint>();
        foreach (KeyValuePair<uint, uint> pair in PlayerIds) {
            if (pair.Value == player) { owners.Add(pair.Key); }
        }
        foreach (uint network in owners) {
            Remove(network, player);
        }
    }

    /// <summary>
    /// Skins are cleared from a body only when neither ID is local. The pending package is disposed
    /// only when it is a separate instance, so a package held in both maps is disposed exactly
    /// once.
    /// </summary>
    private static void Remove(uint ownerNetwork, uint ownerPlayer) {
        if (ownerNetwork != MpBody.LocalClientId && ownerPlayer != MpBody.LocalPlayerId) {
            MpBody.ClearRemoteSkin(ownerNetwork, ownerPlayer);
        }
        if (Skins.TryGetValue(ownerNetwork, out MpSkinPackage primary)) {
            primary.Dispose();
            Skins.Remove(ownerNetwork);
        }
        if (Pending.TryGetValue(ownerNetwork, out MpSkinPackage pending) && pending != primary) {
            pending.Dispose();
        }
        Pending.Remove(ownerNetwork);
        PlayerIds.Remove(ownerNetwork);
        Waiting.Remove(ownerNetwork);
        if (ownerPlayer != 0) {
            LastContent.Remove(ownerPlayer);
        }
    }

    /// <summary>
    /// Linear scan over PlayerIds, because a player's stored skin is keyed by network ID.
    /// </summary>
    private static bool HasStoredSkin(uint playerId) {
        foreach (KeyValuePair<uint, uint> pair in PlayerIds) {
            if (pair.Value == playerId) { return true; }
        }
        return false;
    }

    /// <summary>
    /// The old package's view is cleared under its recorded player ID, and the old package is
    /// disposed only after the new one is in place. The new package is also queued in Pending so
    /// ApplyPending applies it.
    /// </summary>
    private static void Store(uint ownerNetwork, uint ownerPlayer, MpSkinPackage package) {
        MpSkinPackage replaced = null;
        if (Skins.TryGetValue(ownerNetwork, out MpSkinPackage old) && old != package) {
            replaced = old;
            uint playerId;
            uint player = PlayerIds.TryGetValue(ownerNetwork, out playerId) ? playerId : ownerPlayer;
            SkinTrace.Event("store-replace", SkinTrace.Ids(ownerNetwork, ownerPlayer) + " old=" + SkinTrace.PackageSummary(replaced) + " new=" + SkinTrace.PackageSummary(package));
            MpBody.ClearRemoteSkin(ownerNetwork, player);
        } else {
            SkinTrace.Event("store", SkinTrace.Ids(ownerNetwork, ownerPlayer) + " " + SkinTrace.PackageSummary(package));
        }
        Skins[ownerNetwork] = package;
        PlayerIds[ownerNetwork] = ownerPlayer;
        LastContent[ownerPlayer] = package.ContentHash;
        Pending[ownerNetwork] = package;
        if (replaced != null) {
            replaced.Dispose();
        }
    }

    /// <summary>
    /// Iterates over a copy of the keys because entries are removed inside the loop. Local entries
    /// are dropped without being applied.
    /// </summary>
    private static void ApplyPending() {
        if (Pending.Count == 0 || !SpriteReplacerPlugin.DownloadSkins) { return; }
        foreach (uint network in new List<uint>(Pending.Keys)) {
            if (network == MpBody.LocalClientId) {
                Pending.Remove(network);
                continue;
            }
            MpSkinPackage package = Pending[network];
            uint playerId;
            uint player = (uint)(PlayerIds.TryGetValue(network, out playerId) ? playerId : 0);
            if (MpBody.ApplyRemoteSkin(network, player, package.Sprites, package.SetName, package.Species)) {
                Pending.Remove(network);
                Waiting.Remove(network);
                SkinTrace.Event("pending-ok", SkinTrace.Ids(network, player) + " " + SkinTrace.PackageSummary(package));
            } else if (Waiting.Add(network)) {
                SkinTrace.Event("pending-wait", SkinTrace.Ids(network, player) + " " + SkinTrace.PackageSummary(package));
            }
        }
    }

    /// <summary>
    /// Builds the same wire format that Parse reads, with the zip encoded as base64.
    /// </summary>
    private static JObject ToPayload(MpSkinPackage package, uint ownerNetwork, uint ownerPlayer) {
        return new JObject {
            ["clientId"] = ownerNetwork,
            ["playerId"] = ownerPlayer,
            ["setName"] = package.SetName,
            ["species"] = package.Species,
            ["hash"] = package.Hash,
            ["skinProtocol"] = package.Protocol,
            ["zip"] = Convert.ToBase64String(package.Zip),
        };
    }

    /// <summary>
    /// The transport sender wins. Only when it is unknown is the payload's clientId used.
    /// </summary>
    private static uint RequesterId(uint sender, JObject payload) {
        if (sender != 0) { return sender; }
        return payload == null ? 0 : ReadUInt(payload, "clientId");
    }

    /// <summary>
    /// A missing key gives 0, which the code treats throughout as "no ID".
    /// </summary>
    private static uint ReadUInt(JObject payload, string key) {
        JToken token = payload[key];
        return token == null ? 0 : token.Value<uint>();
    }

    /// <summary>
    /// Returns to the state before any session. Packages found in both Skins and Pending are
    /// collected into one set, so each is disposed once before the maps are cleared.
    /// </summary>
    private static void Reset() {
        _handlers = false;
        _requested = false;
        _resend = false;
        _lastSharedSlot = null;
        _sentSignature = null;
        _pendingSignature = null;
        _awaiting = false;
        _nextSample = 0f;
        _manualChoice = false;
        _localWire = default(SendWindow);
        UploadLimiter.Clear();

        HashSet<MpSkinPackage> packages = new HashSet<MpSkinPackage>(Skins.Values);
        foreach (MpSkinPackage package in Pending.Values) {
            packages.Add(package);
        }
        foreach (MpSkinPackage package in packages) {
            package.Dispose();
        }
        Skins.Clear();
        Pending.Clear();
        PlayerIds.Clear();
        LastContent.Clear();
        Waiting.Clear();
        UploadPolicy.Clear();
        RequestLimiter.Clear();
        FetchLimiter.Clear();
        Cooldown.Clear();
        SkinLock.Reset();
        MpBody.ClearRejected();
    }

    /// <summary>
    /// Slot name plus loaded sprite count. For example, slot "slotA" with 42 sprites gives
    /// "slotA:42", so a reload that changes the count counts as a change.
    /// </summary>
    private static string CurrentSignature() {
        return SpriteReplacerPlugin.ActiveSlot + ":" + SpriteReplacerPlugin.LoadedSprites.Count;
    }

    /// <summary>
    /// Decides whether the local skin must be uploaded or withdrawn. The default slot or no sprites
    /// sends one clear. Otherwise it sends only when the change lock allows, the signature changed
    /// or a resend is forced, no upload is in flight, and the wire limit has room.
    /// </summary>
    private static void SampleLocalSkin(uint localNetwork, uint localPlayer) {
        if (!SpriteReplacerPlugin.ShareSkins) { return; }
        if (IsDefaultSlot(SpriteReplacerPlugin.ActiveSlot) || SpriteReplacerPlugin.LoadedSprites.Count == 0) {
            if (!string.Equals(_sentSignature, ClearedSignature, StringComparison.Ordinal)) {
                SkinTrace.Event("sample-clear", SkinTrace.Ids(localNetwork, localPlayer) + " slot=" + (SpriteReplacerPlugin.ActiveSlot ?? "-") + " sprites=" + SpriteReplacerPlugin.LoadedSprites.Count);
                ClearLocalSkin();
                _sentSignature = ClearedSignature;
                _pendingSignature = ClearedSignature;
                _lastSharedSlot = "default";
                _resend = false;
                _awaiting = false;
                SkinLock.HasLocalSkin = false;
            }
            return;
        }
        // A forced resend only applies to the slot it was armed for. Switching slots cancels it.
        if (_resend && !string.Equals(_lastSharedSlot, SpriteReplacerPlugin.ActiveSlot, StringComparison.Ordinal)) { _resend = false; }
        if (!SkinLock.CanChangeLocal && !_resend) { return; }
        string signature = CurrentSignature();
        // An unchanged signature is skipped unless a resend is forced.
        if (string.Equals(signature, _sentSignature, StringComparison.Ordinal) && !_resend) { return; }
        if (_awaiting) { return; }
        MpSkinPackage package = MpSkinPackage.FromSlot(SpriteReplacerPlugin.ActiveSlot);
        if (package == null) {
            SkinTrace.Event("sample-pack-fail", SkinTrace.Ids(localNetwork, localPlayer) + " slot=" + (SpriteReplacerPlugin.ActiveSlot ?? "-"));
            return;
        }
        // Past the wire limit the freshly built package is disposed. The signature stays unsent,
        // so a later sample tries again.
        if (!TakeSendSlot(ref _localWire, Time.unscaledTime)) {
            package.Dispose();
            SkinTrace.Event("sample-wire-limit", SkinTrace.Ids(localNetwork, localPlayer));
            return;
        }
        SkinTrace.Event("sample-send", SkinTrace.Ids(localNetwork, localPlayer) + " host=" + (MpBody.IsHost ? 1 : 0) + " resend=" + (_resend ? 1 : 0) + " sig=" + signature + " " + SkinTrace.PackageSummary(package));
        // The host keeps the package in Skins, so it is not disposed here, and marks it as sent at
        // once because no server round trip exists.
        if (MpBody.IsHost) {
            Store(localNetwork, localPlayer, package);
            Broadcast(package, localNetwork, localPlayer);
            SkinLock.HasLocalSkin = true;
            _sentSignature = signature;
            _resend = false;
            _lastSharedSlot = SpriteReplacerPlugin.ActiveSlot;
            SkinLock.HadLocalSkin = true;
        } else {
            // The signature is committed only by OnUploadResponse. The package can be disposed
            // straight after sending because the payload was already built.
            _pendingSignature = signature;
            bool sent = SendToServer(package, localNetwork, localPlayer);
            package.Dispose();
            // On a failed send _awaiting stays false, so the next sample retries.
            if (!sent) {
                SkinTrace.Event("sample-send-fail", SkinTrace.Ids(localNetwork, localPlayer));
                return;
            }
            _awaiting = true;
            _resend = false;
            _lastSharedSlot = SpriteReplacerPlugin.ActiveSlot;
            SkinLock.HasLocalSkin = true;
            SkinLock.HadLocalSkin = true;
            // The one-time manual choice is consumed only after a send that actually went out.
            if (_manualChoice) {
                _manualChoice = false;
                SkinLock.ConsumeChoice();
            }
        }
    }

    /// <summary>
    /// Sliding count within fixed windows. With Start 4.5 and Count 2, a call at 5.0 returns false.
    /// A call at 5.6 starts a new window at 5.6 and returns true with Count 1. A Start of 0 or less
    /// means no window has begun.
    /// </summary>
    private static bool TakeSendSlot(ref SendWindow window, float now) {
        if (window.Start <= 0f || now - window.Start >= WireSeconds) {
            window.Start = now;
            window.Count = 0;
        }
        if (window.Count >= WireLimit) {
            return false;
        }
        window.Count++;
        return true;
    }

    /// <summary>
    /// Only messages containing fail, reject, dropped or rate limited, in any case, are written, as
    /// warnings. Other messages such as "handlers registered." are discarded.
    /// </summary>
    private static void Log(string message) {
        if (SpriteReplacerPlugin.Log == null || string.IsNullOrEmpty(message)) {
            return;
        }
        string lower = message.ToLowerInvariant();
        if (lower.Contains("fail")
            || lower.Contains("reject")
            || lower.Contains("dropped")
            || lower.Contains("rate limited")) {
            SpriteReplacerPlugin.Log.LogWarning("[MP skin] " + message);
        }
    }

    /// <summary>
    /// Start and Count of the current send window used by TakeSendSlot. The default value means no
    /// window has begun.
    /// </summary>
    private struct SendWindow {
        internal float Start;
        internal int Count;
    }
}
