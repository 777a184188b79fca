/*
 * Holds the host-side player logic for the blue heart cutscene: choosing the triggering body,
 * moving every player into a ring around the heart, and giving cargo to those bodies once the
 * cutscene ends. HostTeleportNearby fills _affected, and HostEmbedAffected consumes and clears it,
 * so the two must be called in that order for each cutscene. A separate pass gives cargo to any
 * player who reaches biomeDepth 10 without it and records each body in _cargoEnsuredBodies so it
 * is handled once. IsProtectedCargoDrillBuilding tells the trap clearing around the heart which
 * buildings to keep.
 */
namespace Together;

using System.Collections.Generic;

using LiteNetLib.Utils;
using CasualtiesTogetherUtils;

using UnityEngine;

/// <summary>CargoDrill blue heart: host uses vanilla logic; 映像 runs everywhere; cargo applies once on host.</summary>
static class BlueHeartMp {
    /// <summary>
    /// Bodies moved by the last teleport, waiting for cargo at the end of the cutscene.
    /// </summary>
    static readonly HashSet<Body> _affected = new();
    public const float TriggerRange = 10f;
    public const float NearbyRange = 48f;

    /// <summary>
    /// True on a client from the host's cutscene announcement until MpCutscene finishes.
    /// </summary>
    public static bool ClientCutsceneFromHost;
    /// <summary>
    /// Set when any body is known to have cargo; it is never cleared here.
    /// </summary>
    public static bool CargoUnlocked;

    /// <summary>
    /// Returns living bodies at most range units from heartPos, read from the body-to-player map.
    /// </summary>
    public static List<Body> CollectNearby(Vector2 heartPos, float range) {
        List<Body> nearby = new();
        foreach (KeyValuePair<Body, ScavPlayer> kv in ScavPlayer.BodyToPlayerDict) {
            Body body = kv.Key;
            if (body == null || !body.alive) continue;
            if (Vector2.Distance(body.transform.position, heartPos) > range) continue;
            nearby.Add(body);
        }
        return nearby;
    }

    /// <summary>Every player body counts, not only the one that triggered the cutscene.</summary>
    public static List<Body> CollectAllBodies() {
        List<Body> bodies = new();
        foreach (KeyValuePair<Body, ScavPlayer> kv in ScavPlayer.BodyToPlayerDict) {
            Body body = kv.Key;
            if (body != null && !bodies.Contains(body)) bodies.Add(body);
        }
        foreach (ScavPlayer plr in ScavPlayer.AllPlayers) {
            if (plr == null || plr.body == null) continue;
            if (!bodies.Contains(plr.body)) bodies.Add(plr.body);
        }
        return bodies;
    }

    /// <summary>
    /// Picks the closest standing body, and since the test is strictly less than 10, a body at
    /// exactly 10 units is not chosen.
    /// </summary>
    public static Body? FindTriggerBody(Vector2 heartPos) {
        Body? nearest = null;
        float best = TriggerRange;
        foreach (Body b in CollectNearby(heartPos, TriggerRange)) {
            if (!b.standing) continue;
            float d = Vector2.Distance(b.transform.position, heartPos);
            if (d < best) {
                best = d;
                nearest = b;
            }
        }
        return nearest;
    }

    /// <summary>
    /// Places bodies evenly on a circle of radius 2.5 around the heart, e.g. four bodies at angles
    /// 0, 90, 180 and 270 degrees, and freezes each one.
    /// </summary>
    public static void HostTeleportNearby(BlueHeart heart, List<Body> nearby) {
        _affected.Clear();
        Vector2 center = heart.transform.position;
        int i = 0;
        foreach (Body b in nearby) {
            if (b == null) continue;
            _affected.Add(b);
            float angle = i / (float)Mathf.Max(1, nearby.Count) * Mathf.PI * 2f;
            Vector2 tp = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 2.5f;
            b.forceNoMovement = true;
            // Networked bodies are moved through their NetBody and their state and health are sent
            // again so clients see the jump; other bodies are moved directly.
            if (b.TryGetNetBody(out NetBody net)) {
                net.SetBodyPosition(tp);
                b.SetVelocity(Vector2.zero);
                net.Server_RemindPlayersCurrentState(true);
                MedicalSync.Server_QueueSendCharacterHealth(net, true);
            } else {
                b.transform.position = tp;
            }
            i++;
        }
    }

    /// <summary>
    /// Sent with the very reliable path because clients start their cutscene only from this one
    /// message.
    /// </summary>
    public static void HostAnnounceCutscene() {
        NetDataWriter w = Net.CreateWriter(NetmsgId.CLIENT_BlueHeartCutscene);
        w.Put(true);
        Net.Server_SendToClientsVeryReliable(w, ServerMain.AllClientIdsExceptHost);
    }

    /// <summary>Apply vanilla cargo without a per-person cargo talk spam.</summary>
    public static void ApplyCargoEffectsNoSfx(Body body) {
        // Does nothing for a body that already has cargo, so repeated calls are harmless.
        if (body == null || body.hasCargo) return;
        body.hasCargo = true;
        if (body.cargo != null) {
            body.cargo.SetActive(true);
        }

        // Bleeding drops to a fifth (10 becomes 2) and radiation sickness to a quarter, then limb
        // index 2 takes the wound, so limbs must hold at least three entries.
        foreach (Limb limb in body.limbs) limb.bleedAmount *= 0.2f;
        body.internalBleeding *= 0.2f;
        body.radiationSickness *= 0.25f;
        body.limbs[2].muscleHealth = 20f;
        body.limbs[2].skinHealth = 20f;
        body.limbs[2].pain += 80f;
        body.limbs[2].bleedAmount += 15f;
        body.Ragdoll();
        body.shock = 50f;
    }

    /// <summary>Host only: apply cargo once, one impale SFX, talk from a body that actually got impaled.</summary>
    public static void HostEmbedAffected(Body? speaker, Vector2 gorePos) {
        Sound.Play("gore", gorePos, false, false, null, 1f, 1f, false, false);

        // The given speaker is used only if it was teleported and is alive; otherwise the first
        // living body that receives cargo below speaks.
        Body? talkSource = speaker != null && _affected.Contains(speaker) && speaker.alive
            ? speaker
            : null;

        int applied = 0;
        foreach (Body b in _affected) {
            if (b == null || b.hasCargo) continue;
            ApplyCargoEffectsNoSfx(b);
            applied++;
            talkSource ??= b.alive ? b : null;
            if (b.TryGetNetBody(out NetBody net))
                MedicalSync.Server_QueueSendCharacterHealth(net, true);
        }

        // Also unlocks when no one new got cargo but some player already has it.
        if (applied > 0 || AnyBodyHasCargo()) CargoUnlocked = true;

        if (talkSource != null && talkSource.talker != null) {
            talkSource.talker.TalkDelayed(3f, Locale.GetCharacter("cargoimpale"), null, false, true, 9);
            talkSource.talker.TalkDelayed(11f, Locale.GetCharacter("cargoimpale2"), null, false, true, 9);
            talkSource.talker.TalkDelayed(20f, Locale.GetCharacter("cargoimpale3"), null, false, true, 9);
        }

        // Cleared so a later cutscene starts with an empty set.
        _affected.Clear();
    }

    static bool AnyBodyHasCargo() {
        foreach (Body b in BodyToPlayerSafe()) {
            if (b != null && b.hasCargo) return true;
        }
        return false;
    }

    static IEnumerable<Body> BodyToPlayerSafe() {
        foreach (KeyValuePair<Body, ScavPlayer> kv in ScavPlayer.BodyToPlayerDict) {
            if (kv.Key != null) yield return kv.Key;
        }
    }

    /// <summary>
    /// Protected if it has a CargoDrillPod or an id starting with the drill pod name, compared
    /// without regard to case.
    /// </summary>
    public static bool IsProtectedCargoDrillBuilding(BuildingEntity? be) {
        if (be == null) return false;
        if (be.GetComponent<CargoDrillPod>() != null) return true;
        string id = be.id;
        if (string.IsNullOrEmpty(id)) return false;
        if (id == "highpowereddrillpod") return true;
        return id.StartsWith("highpowereddrillpod", System.StringComparison.OrdinalIgnoreCase);
    }

    public static void Server_TryApplyCargoToLateJoiner(ScavPlayer plr) {
        Server_EnsureCargoOnAscentLoad(plr);
    }

    /// <summary>Host only: every player loading into floor-11 ascent must have cargo (late joiners, respawns, missed cutscene).</summary>
    public static void Server_EnsureCargoOnAscentLoad(ScavPlayer plr) {
        if (!Net.IsServer || plr == null || plr.body == null) return;
        // Acts only at biomeDepth 10, outside world generation and outside endless runs.
        if (WorldGeneration.world == null || WorldGeneration.world.biomeDepth != 10 || WorldGeneration.world.generatingWorld) return;
        if (WorldGeneration.GetRunSettingBool("endless")) return;

        Body body = plr.body;
        int bodyId = body.GetInstanceID();
        // Players recorded as having had their heart removed are marked as handled and never get
        // cargo.
        if (MacroFleshRebuilderMp.HasRemovedHeart(plr.playerId)) {
            _cargoEnsuredBodies.Add(bodyId);
            return;
        }
        if (body.hasCargo) {
            _cargoEnsuredBodies.Add(bodyId);
            CargoUnlocked = true;
            return;
        }
        // HashSet.Add returns false for a body already handled, so each body instance is tried
        // once.
        if (!_cargoEnsuredBodies.Add(bodyId)) return;
        // A body that is not ready is unmarked again, so a later pass tries it once more.
        if (body.cargo == null || body.limbs == null || body.limbs.Length <= 2) {
            _cargoEnsuredBodies.Remove(bodyId);
            return;
        }

        ApplyCargoEffectsNoSfx(body);
        CargoUnlocked = true;
        if (body.TryGetNetBody(out NetBody net))
            MedicalSync.Server_QueueSendCharacterHealth(net, true);
        log.l($"[BlueHeart] ascent load-in cargo applied to {plr}");
    }

    static float _nextEnsureAll;

    /// <summary>
    /// Called each host frame from the heart update and limited with unscaled time to one pass per
    /// second, so the cutscene time scale does not slow it.
    /// </summary>
    public static void Server_EnsureAllMissingCargoOnAscent() {
        if (!Net.IsServer) return;
        if (WorldGeneration.world == null || WorldGeneration.world.biomeDepth != 10 || WorldGeneration.world.generatingWorld) return;
        if (Time.unscaledTime < _nextEnsureAll) return;
        _nextEnsureAll = Time.unscaledTime + 1f;
        foreach (ScavPlayer p in ScavPlayer.AllPlayers) {
            Server_EnsureCargoOnAscentLoad(p);
        }
    }

    /// <summary>
    /// Lets every body be checked again and lifts the one-second throttle.
    /// </summary>
    public static void ResetCargoEnsureState() {
        _cargoEnsuredBodies.Clear();
        _nextEnsureAll = 0f;
    }

    static readonly HashSet<int> _cargoEnsuredBodies = new();
}
