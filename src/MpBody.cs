/*
 * Decides which player bodies may take skin sprites during a multiplayer session, then applies or
 * strips those sprites on the local body and on remote bodies. Each session query goes through
 * small non-inlined helpers wrapped in try/catch, so a missing or failing multiplayer API reads as
 * solo play. Tick runs at most once per second of unscaled time. On each run it refreshes the
 * cached local body and replays the local skin once the shared _needsApply flag is set and the
 * body is ready. Remote skins are matched to a body by network id or player id through reflection,
 * then checked against that body's species. A mismatched set is kept in _rejected so the same
 * dictionary is not retried.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using CUCoreLib.Networking;
using UnityEngine;

// Integration with the multiplayer mod, routed entirely through CUCoreLib.
internal static class MpBody
{
    /// <summary>
    /// True only when the API reports itself both available and running; otherwise false.
    /// </summary>
    internal static bool IsActive
    {
        get
        {
            // When the API cannot be reached at all, the game is treated as not in a session.
            if (!CoreAvailable()) { return false; }
            return ActiveCore();
        }
    }

    internal static bool IsHost
    {
        get
        {
            if (!CoreAvailable()) { return false; }
            return HostCore();
        }
    }

    internal static bool IsClient
    {
        get
        {
            if (!CoreAvailable()) { return false; }
            return ClientCore();
        }
    }

    // The static field access lives here, never directly inside the call.
    // Noinlining keeps the JIT from rooting MultiplayerApi at the call sites;
    // the try/catch stays so a degraded multiplayer setup still falls back to solo.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool HostCore()
    {
        // An exception from the API reads as not host instead of reaching the caller.
        try { return MultiplayerApi.IsHost; }
        catch { return false; }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool ClientCore()
    {
        try { return MultiplayerApi.IsClient; }
        catch { return false; }
    }

    /// <summary>
    /// Cached local player body. It stays null until Refresh finds one, Tick clears it when the
    /// session stops, and Refresh clears it when the lookup throws.
    /// </summary>
    private static Body _localBody;
    /// <summary>
    /// Unscaled time before which Tick skips its work; Tick advances it by one second on each run.
    /// </summary>
    private static float _nextRefresh;
    /// <summary>
    /// Set when Refresh sees a new local body or species, or when ApplyLocalSkin had to defer; Tick
    /// consumes it once the body is fully ready.
    /// </summary>
    private static bool _needsApply;

    /// <summary>
    /// Outside a session, any body may be skinned unless the Together network reports running, in
    /// which case none may. Inside a session, only the cached local body qualifies.
    /// </summary>
    internal static bool CanApply(Body body)
    {
        if (!IsActive)
        {
            // An exception while reading the network state is swallowed and falls through to
            // allowing the apply.
            try { if (Together.Net.IsRunning) { return false; } }
            catch { }

            return true;
        }

        // Refreshes lazily once; the second null check covers a scene that has no local body yet.
        if (_localBody == null) { Refresh(); }
        if (_localBody == null) { return false; }

        return body == _localBody;
    }

    internal static void Tick()
    {
        // Leaving a session drops the cached body and any pending apply, so the next session
        // starts from a fresh Refresh.
        if (!IsActive)
        {
            _localBody = null;
            _needsApply = false;
            return;
        }

        // Unscaled time keeps this throttle advancing while the game is paused or time-scaled.
        if (Time.unscaledTime < _nextRefresh) { return; }

        _nextRefresh = Time.unscaledTime + 1.0f;
        Refresh();

        // The species cache sync and the remote leak scan run on every throttled tick, whether or
        // not a local apply is pending.
        SpriteReplacerPlugin.SyncSpeciesCache();
        ScanRemoteDefaults();

        if (!_needsApply) { return; }

        // The local body is often created after the first scene scan.
        if (!IsBodyFullyReady(_localBody)) { return; }

        // Cleared before the apply, because ApplyLocalSkin sets it again itself if it has to
        // defer.
        _needsApply = false;
        ApplyLocalSkin(SpriteReplacerPlugin.LoadedSprites);
    }

    internal static bool IsBodyFullyReady(Body body)
    {
        // A body counts as ready only when it has limbs, a non-null first limb, and a
        // FacialExpression on that limb whose head reference is set. An exception during these
        // checks also reads as not ready.
        if (body == null) { return false; }

        try
        {
            // Limb 0 is the head and its FacialExpression carries the overlays.
            Limb[] limbs = body.limbs;
            if (limbs == null || limbs.Length == 0) { return false; }

            const int headIndex = 0;
            if (headIndex < 0 || headIndex >= limbs.Length) { return false; }

            Limb head = limbs[headIndex];
            if (head == null) { return false; }

            FacialExpression face = head.GetComponent<FacialExpression>();
            if (face == null || face.head == null) { return false; }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Defers when the body is missing or not ready. Resets to stock for the default slot, an
    /// empty set or custom skins switched off. Otherwise binds the sprites and the face.
    /// </summary>
    internal static void ApplyLocalSkin(IReadOnlyDictionary<string, Sprite> sprites)
    {
        if (!IsActive) { return; }
        // Refresh may set _needsApply itself when it finds a new body, so Tick replays this apply
        // later even if it succeeds now.
        if (_localBody == null) { Refresh(); }

        if (_localBody == null || !IsBodyFullyReady(_localBody))
        {
            // Tick will retry this apply once the body passes IsBodyFullyReady.
            _needsApply = true;
            SkinTrace.Event(
                "apply-local-defer",
                SkinTrace.SlotSummary(SpriteReplacerPlugin.ActiveSlot, sprites, SpriteReplacerPlugin.ActiveSpecies)
                    + " " + SkinTrace.BodyState(_localBody));
            return;
        }

        if (SpriteReplacerPlugin.IsDefaultSlotName(SpriteReplacerPlugin.ActiveSlot)
            || sprites == null || sprites.Count == 0 || !Together.SkinSettings.skinsEnable)
        {
            SkinTrace.Event(
                "apply-local-stock",
                SkinTrace.SlotSummary(SpriteReplacerPlugin.ActiveSlot, sprites, SpriteReplacerPlugin.ActiveSpecies)
                    + " " + SkinTrace.BodyState(_localBody));
            ResetBodyToStock(_localBody);
            // Only the default slot also empties the loaded and colored wound sprite caches. An
            // empty set or disabled skins leave the caches intact.
            if (SpriteReplacerPlugin.IsDefaultSlotName(SpriteReplacerPlugin.ActiveSlot))
            {
                SpriteReplacerPlugin.LoadedSprites.Clear();
                SpriteReplacerPlugin.ColoredWoundSprites.Clear();
            }

            return;
        }

        SkinTrace.Event(
            "apply-local",
            SkinTrace.SlotSummary(SpriteReplacerPlugin.ActiveSlot, sprites, SpriteReplacerPlugin.ActiveSpecies)
                + " " + SkinTrace.BodyState(_localBody));

        // Reuses the binding already on the body and adds one on first apply.
        BodySkinBinding binding = _localBody.GetComponent<BodySkinBinding>();
        if (binding == null) { binding = _localBody.gameObject.AddComponent<BodySkinBinding>(); }

        binding.Bind(
            _localBody,
            sprites,
            SlotFolders.DisplayName(SpriteReplacerPlugin.ActiveSlot));

        // Face overlays are replaced only when the first limb carries a FacialExpression;
        // otherwise only the binding takes effect.
        FacialExpression face = FindFace(_localBody);
        if (face != null) { SkinFace.ApplyReplacementToFace(face, sprites); }
    }

    internal static void ResetBodyToStock(Body body)
    {
        // Undoes every skin layer in this order: the binding, each replacer component (including
        // those on inactive children), the face, and then baked sprites. Wound views are refreshed
        // afterwards and a leak check is recorded.
        if (body == null) { return; }
        SkinTrace.Event("reset-stock", SkinTrace.BodyState(body));

        BodySkinBinding binding = body.GetComponent<BodySkinBinding>();
        if (binding != null) { binding.Reset(); }

        foreach (SkinSpriteReplacer replacer in body.GetComponentsInChildren<SkinSpriteReplacer>(true))
        {
            if (replacer == null) { continue; }
            // Restore runs before Destroy, so the renderer is back on its prior sprite when the
            // component goes away.
            replacer.Restore();
            UnityEngine.Object.Destroy(replacer);
        }

        FacialExpression face = FindFace(body);
        if (face != null) { SkinFace.RestoreFaceToStock(face); }

        RestoreBakedSprites(body);
        WoundViewIntegration.RefreshForBody(body);
        SkinTrace.NoteDefaultLeak("reset", body);
    }

    // DefaultSpriteExport is authoritative for stock sprites.
    private static void RestoreBakedSprites(Body body)
    {
        // Each renderer's current sprite is looked up by name in the stock export and swapped for
        // the stock object when the two differ by reference. Renderers with no sprite or no stock
        // entry are left untouched.
        foreach (SpriteRenderer renderer in body.GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (renderer == null || renderer.sprite == null) { continue; }

            Sprite stock;
            if (!DefaultSpriteExport.TryGetStock(renderer.sprite.name, out stock) || stock == null)
            {
                continue;
            }

            if (!ReferenceEquals(renderer.sprite, stock)) { renderer.sprite = stock; }
        }
    }

    private static void ScanRemoteDefaults()
    {
        try
        {
            // Walks every non-local body in the player map and records a leak check for each. An
            // exception anywhere logs and ends the rest of the scan.
            Dictionary<Body, Together.ScavPlayer> map = Together.ScavPlayer.BodyToPlayerDict;
            if (map == null) { return; }

            foreach (KeyValuePair<Body, Together.ScavPlayer> entry in map)
            {
                Body body = entry.Key;
                if (body == null || body == _localBody) { continue; }

                SkinTrace.NoteDefaultLeak("tick", body);
            }
        }
        catch (Exception ex)
        {
            LogDebug("default skin scan failed: " + ex.Message);
        }
    }

    private static FacialExpression FindFace(Body body)
    {
        // Uses the same head lookup as IsBodyFullyReady but returns the component itself, doesn't
        // require face.head, and doesn't catch exceptions.
        if (body == null || body.limbs == null) { return null; }

        const int headIndex = 0;
        if (headIndex < 0 || headIndex >= body.limbs.Length) { return null; }

        Limb head = body.limbs[headIndex];
        if (head == null) { return null; }

        return head.GetComponent<FacialExpression>();
    }

    internal static int LocalCharType
    {
        get
        {
            // -1 means no session or no local body; otherwise the value is the local body's
            // charType.
            if (!IsActive) { return -1; }
            if (_localBody == null) { Refresh(); }
            return _localBody == null ? -1 : _localBody.charType;
        }
    }

    internal static bool HasLocalBody
    {
        get
        {
            // Unlike LocalCharType this doesn't check IsActive first, so it can call Refresh
            // outside a session.
            if (_localBody == null) { Refresh(); }
            return _localBody != null;
        }
    }

    internal static uint LocalClientId
    {
        get
        {
            uint networkClientId;
            uint playerId;
            // Returns 0 whenever TryGetLocalIds fails.
            return TryGetLocalIds(out networkClientId, out playerId) ? networkClientId : 0;
        }
    }

    internal static uint LocalPlayerId
    {
        get
        {
            uint networkClientId;
            uint playerId;
            return TryGetLocalIds(out networkClientId, out playerId) ? playerId : 0;
        }
    }

    // There are two local ids: GetClientIdFromBody returns the player's entity ID (never 0, the same
    // on every side, the host's too), while PlayerId is the Together player ID (0 for the host).
    internal static bool TryGetLocalIds(out uint networkClientId, out uint playerId)
    {
        // Zeroed first, so every false return leaves both outs at 0.
        networkClientId = 0;
        playerId = 0;
        if (!IsActive) { return false; }

        if (_localBody == null) { Refresh(); }
        if (_localBody == null) { return false; }

        try
        {
            Type playerType = ResolvePlayerType();
            if (playerType == null) { return false; }

            // When the method is missing, networkClientId stays 0 and the player id is still
            // tried.
            MethodInfo lookup = MultiplayerApi.FindGallanixMpMethod(
                playerType, "GetClientIdFromBody", new Type[] { typeof(Body) });
            if (lookup != null)
            {
                object networkResult = lookup.Invoke(null, new object[] { _localBody });
                networkClientId = KnetToUInt(networkResult);
            }

            // A null target reads a static member; either name is accepted, and a missing member
            // yields null.
            object value = ReadMember(
                               MultiplayerApi.FindGallanixMpMember(playerType, "LocalPlayer")
                               ?? MultiplayerApi.FindGallanixMpMember(playerType, "LOCAL_PLAYER"),
                               null);
            // When the local player object is null, reading an instance member throws inside
            // ReadMember, which returns null, and the player id becomes 0.
            object playerIdValue = ReadMember(
                                      MultiplayerApi.FindGallanixMpMember(playerType, "playerId")
                                      ?? MultiplayerApi.FindGallanixMpMember(playerType, "PlayerId"),
                                      value);
            playerId = KnetToUInt(playerIdValue);
            // Succeeds when either id was read, so the host, whose player id is 0, still succeeds
            // through its network id.
            return networkClientId != 0 || playerId != 0;
        }
        catch (Exception ex)
        {
            LogDebug("Local ids failed: " + ex.Message);
            return false;
        }
    }

    private static object ReadMember(MemberInfo member, object target)
    {
        // Returns null for a missing member, a member that is neither field nor property, or a
        // read that throws.
        if (member == null) { return null; }

        try
        {
            if (member is FieldInfo field) { return field.GetValue(target); }
            if (member is PropertyInfo property) { return property.GetValue(target); }
        }
        catch (Exception ex)
        {
            // A renamed member demotes one lookup path, not the whole id pair.
            LogDebug("Read " + member.Name + " failed: " + ex.Message);
        }

        return null;
    }

    internal static Body GetBodyByPlayerId(uint playerId)
    {
        if (!IsActive) { return null; }

        try
        {
            Type playerType = ResolvePlayerType();
            if (playerType == null) { return null; }

            // Together uses ushort; call the exact helper to avoid overloads.
            Type idType = Resolve("knetid");
            // Falls back to the declared type of the playerId field or property when the id type
            // cannot be resolved by name.
            if (idType == null)
            {
                MemberInfo idMember = MultiplayerApi.FindGallanixMpMember(playerType, "playerId");
                if (idMember is FieldInfo field) { idType = field.FieldType; }
                else if (idMember is PropertyInfo prop) { idType = prop.PropertyType; }
            }

            if (idType == null) { return null; }

            MethodInfo method = MultiplayerApi.FindGallanixMpMethod(
                playerType, "GetBodyFromClientId", new Type[] { idType });
            if (method == null) { return null; }

            // The cast keeps only the low 16 bits, so for example 65537 becomes 1 before it
            // reaches the id type's constructor.
            object key = Activator.CreateInstance(idType, new object[] { (ushort)playerId });
            return method.Invoke(null, new object[] { key }) as Body;
        }
        catch (Exception ex)
        {
            LogDebug("Body lookup failed for player " + playerId + ": " + ex.Message);
            return null;
        }
    }

    internal static bool PlayerMatchesNetwork(uint networkId, uint playerId)
    {
        // A zero for either id always fails the match. Otherwise the result is false only when the
        // body found for playerId reports a different, non-zero network id.
        if (networkId == 0 || playerId == 0) { return false; }

        Body body = GetBodyByPlayerId(playerId);
        if (body == null)
        {
            // Fail open while sessions churn; the network ID still protects
            // local ownership when the body is queryable.
            LogDebug("Cannot verify network " + networkId + " for player " + playerId + " yet.");
            return true;
        }

        uint owner = GetNetworkIdForBody(body);
        if (owner == 0)
        {
            // Same fail-open as above when the body exists but its network id reads as 0.
            LogDebug("Cannot read the network ID for player " + playerId + ".");
            return true;
        }

        return owner == networkId;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static uint GetNetworkIdForBody(Body body)
    {
        // Zero means unknown: no session, a null body, an unresolved type or method, or a failed
        // call.
        if (!IsActive || body == null) { return 0; }

        try
        {
            Type playerType = ResolvePlayerType();
            if (playerType == null) { return 0; }

            MethodInfo method = MultiplayerApi.FindGallanixMpMethod(
                playerType, "GetClientIdFromBody", new Type[] { typeof(Body) });
            if (method == null) { return 0; }

            object result = method.Invoke(null, new object[] { body });
            return KnetToUInt(result);
        }
        catch (Exception ex)
        {
            LogDebug("Network ID lookup failed for body: " + ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// Sprite sets refused for a species mismatch, keyed by sender. Values are compared by
    /// reference, so only the identical dictionary is skipped later.
    /// </summary>
    private static readonly Dictionary<long, IReadOnlyDictionary<string, Sprite>> _rejected =
        new Dictionary<long, IReadOnlyDictionary<string, Sprite>>();

    internal static void ClearRejected()
    {
        _rejected.Clear();
    }

    internal static bool ApplyRemoteSkin(
        uint networkClientId,
        uint playerId,
        IReadOnlyDictionary<string, Sprite> sprites,
        string setName,
        int species)
    {
        if (!IsActive || sprites == null) { return false; }

        if (_localBody == null) { Refresh(); }

        // Packs the network id into the high 32 bits and the player id into the low 32; for
        // example, network 5 and player 3 give 0x0000000500000003.
        long rejectionKey = ((long)networkClientId << 32) | playerId;
        IReadOnlyDictionary<string, Sprite> rejected;
        // A new dictionary from the same sender is evaluated again, even if its contents match the
        // rejected one.
        if (_rejected.TryGetValue(rejectionKey, out rejected) && ReferenceEquals(rejected, sprites))
        {
            return false;
        }

        Body target = ResolveRemoteBody(networkClientId, playerId);
        // Returning false for a body that is missing or not ready leaves the caller free to retry.
        if (target == null || !IsBodyFullyReady(target)) { return false; }
        // With custom skins switched off, the body shows the game's own sprites.
        if (!Together.SkinSettings.skinsEnable) { ResetBodyToStock(target); return true; }

        // Refuses only when both ids are known and disagree; a zero on either side skips this
        // check.
        uint owner = GetNetworkIdForBody(target);
        if (networkClientId != 0 && owner != 0 && owner != networkClientId) { return false; }

        // charType 0 is native, 1 is orange, 2 is mix.
        // Same-species body apply. Aliases fill head, chest, paws, tail, and arms.
        int receivedSpecies = species;
        // Out-of-range species on either side count as 0, so for example a received 7 matches a
        // body with charType 0.
        if (receivedSpecies < 0 || receivedSpecies > 2) { receivedSpecies = 0; }

        int bodySpecies = target.charType;
        if (bodySpecies < 0 || bodySpecies > 2) { bodySpecies = 0; }

        if (receivedSpecies != bodySpecies)
        {
            // The body is shown in stock sprites, and this exact set is skipped until a different
            // dictionary arrives or ClearRejected runs.
            _rejected[rejectionKey] = sprites;
            ResetBodyToStock(target);
            return false;
        }

        BodySkinBinding binding = target.GetComponent<BodySkinBinding>();
        IReadOnlyDictionary<string, Sprite> effective;
        // When the body already wears this set and no renderers are missing, nothing is redone.
        // Otherwise the code falls through to a rebind.
        if (binding != null && binding.Wearing(sprites))
        {
            int missing = binding.CountMissingRenderers();
            if (missing <= 0)
            {
                _rejected.Remove(rejectionKey);
                return true;
            }

            // Visible body gained limb/overlay renderers; replay without a full reset.
            SkinTrace.Event(
                "rebind-new-renderers",
                SkinTrace.Ids(networkClientId, playerId)
                    + " missing=" + missing
                    + " " + SkinTrace.BodyState(target));
        }

        if (binding == null) { binding = target.gameObject.AddComponent<BodySkinBinding>(); }

        // The received set is expanded with species aliases before binding and before the face
        // replacement.
        effective = SpeciesAliases.WithAliases(sprites, receivedSpecies);
        _rejected.Remove(rejectionKey);

        binding.Bind(target, effective, setName, sprites);

        FacialExpression face = FindFace(target);
        if (face != null)
        {
            SkinFace.ApplyReplacementToFace(face, effective);
        }
        else
        {
            SkinTrace.Event(
                "apply-remote-noface",
                SkinTrace.Ids(networkClientId, playerId)
                    + " set=" + (setName ?? "-"));
        }

        WoundViewIntegration.RefreshForBody(target);
        return true;
    }

    // Reset a body when its sender disappears.
    internal static bool ClearRemoteSkin(uint networkClientId, uint playerId)
    {
        // Returns false when no session is active or no body resolves, and true after resetting
        // the body.
        if (!IsActive) { return false; }
        if (_localBody == null) { Refresh(); }

        Body target = ResolveRemoteBody(networkClientId, playerId);
        if (target == null)
        {
            SkinTrace.Event("clear-remote-miss", SkinTrace.Ids(networkClientId, playerId));
            return false;
        }

        SkinTrace.Event(
            "clear-remote",
            SkinTrace.Ids(networkClientId, playerId) + " " + SkinTrace.BodyState(target));
        ResetBodyToStock(target);

        return true;
    }

    private static Body ResolveRemoteBody(uint networkClientId, uint playerId)
    {
        // Scans non-local bodies and remembers the last match by network id and by player id. A
        // network match wins over a player match. Only when neither matches is a direct lookup by
        // player id tried, and that result still excludes the local body.
        if (_localBody == null) { Refresh(); }

        Body byNetwork = null;
        Body byPlayer = null;

        try
        {
            Dictionary<Body, Together.ScavPlayer> map = Together.ScavPlayer.BodyToPlayerDict;
            if (map != null)
            {
                foreach (KeyValuePair<Body, Together.ScavPlayer> entry in map)
                {
                    Body body = entry.Key;
                    Together.ScavPlayer player = entry.Value;
                    if (body == null || player == null || body == _localBody) { continue; }

                    uint mapPlayerId = KnetToUInt(player.playerId);
                    // Costs one reflective call per scanned body.
                    uint mapNetworkId = GetNetworkIdForBody(body);

                    if (networkClientId != 0 && mapNetworkId == networkClientId) { byNetwork = body; }
                    if (playerId != 0 && mapPlayerId == playerId) { byPlayer = body; }
                }
            }
        }
        catch (Exception ex)
        {
            // Matches found before the exception are still used below.
            LogDebug("Remote body walk failed: " + ex.Message);
        }

        // Prefer network ID (session wire identity) when both agree on different bodies.
        if (byNetwork != null && byPlayer != null && byNetwork != byPlayer)
        {
            SkinTrace.Event(
                "resolve-ambiguous",
                SkinTrace.Ids(networkClientId, playerId)
                    + " netBody=" + byNetwork.GetInstanceID()
                    + " playerBody=" + byPlayer.GetInstanceID());
            return byNetwork;
        }

        if (byNetwork != null) { return byNetwork; }
        if (byPlayer != null) { return byPlayer; }

        if (playerId != 0)
        {
            Body direct = GetBodyByPlayerId(playerId);
            if (direct != null && direct != _localBody) { return direct; }
        }

        return null;
    }

    // Losing resolution must degrade, never abort.
    private static Type Resolve(string name)
    {
        // Any resolution error yields null, so every caller takes its not-found path.
        try { return MultiplayerApi.ResolveGallanixMpType(name); }
        catch { return null; }
    }

    private static Type ResolvePlayerType()
    {
        // NetPlayer is tried first and ScavPlayer second.
        return Resolve("NetPlayer") ?? Resolve("ScavPlayer");
    }

    internal static uint KnetToUInt(object value)
    {
        // Reads a field named id, public or not, and converts it; a null value or one without that
        // field yields 0. Convert.ToUInt32 throws on a negative or oversized value, and every
        // caller catches that.
        if (value == null) { return 0; }

        // Read the id field directly, whether private or public.
        FieldInfo id = value.GetType().GetField("id", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        if (id != null) { return Convert.ToUInt32(id.GetValue(value)); }

        return 0;
    }

    private static void LogDebug(string message)
    {
        if (SpriteReplacerPlugin.Log != null) { SpriteReplacerPlugin.Log.LogDebug(message); }
    }

    private static bool CoreAvailable()
    {
        // An exception reads as unavailable.
        try { return MultiplayerApi.IsAvailable; }
        catch { return false; }
    }

    // Noinlining for the same reason as HostCore: do not root MultiplayerApi
    // from the callers.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool ActiveCore()
    {
        try { return MultiplayerApi.IsAvailable && MultiplayerApi.IsRunning; }
        catch { return false; }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void Refresh()
    {
        try
        {
            // Body and charType are captured before the lookup, so a species swap on the same
            // instance still counts as a change.
            Body priorBody = _localBody;
            int priorChar = priorBody != null ? priorBody.charType : -1;

            // Missing is not an error while the scene has no local body.
            if (MultiplayerApi.TryGetLocalBody(out Body body))
            {
                // A failed lookup keeps the previous cache instead of clearing it.
                _localBody = body;
            }

            int currentChar = _localBody != null ? _localBody.charType : -1;

            // Cat select can swap body instance or primary (native, orange, mix)
            // without a scene change. Reapply so orange limbs and face return
            // on the new body and new renderer ids stay captured.
            if (_localBody != priorBody || priorChar != currentChar)
            {
                _needsApply = true;
                SkinTrace.Event(
                    "local-body",
                    "from=" + (priorBody != null ? priorBody.GetInstanceID() : 0)
                        + " to=" + (_localBody != null ? _localBody.GetInstanceID() : 0)
                        + " fromChar=" + priorChar
                        + " toChar=" + currentChar
                        + " " + SkinTrace.BodyState(_localBody));
            }
        }
        catch (Exception ex)
        {
            // Any exception clears the cache, so the next caller refreshes again.
            _localBody = null;
            if (SpriteReplacerPlugin.Log != null)
            {
                SpriteReplacerPlugin.Log.LogDebug("Local body lookup failed: " + ex.Message);
            }
        }
    }
}
