/*
 * Overrides the blue heart's per-frame update and its cutscene while a network session runs, so
 * the host alone simulates the pulse and starts the cutscene, and clients copy both. The host
 * advances the pulse in UpdatePrefix and streams it through HostSendPulse, and
 * Client_BlueHeartPulse stores each packet in the _client* fields. On clients, UpdatePrefix
 * extrapolates the pulse time from the last stored packet and moves the heart to the host's
 * position. When a standing player reaches the heart, the host sends one announcement that
 * Client_BlueHeartCutscene turns into the same MpCutscene coroutine on each client.
 */
namespace Together;

using System.Collections;
using System.Collections.Generic;

using HarmonyLib;

using LiteNetLib;
using LiteNetLib.Utils;

using UnityEngine;
using UnityEngine.Rendering.Universal;

using CasualtiesTogether;

/// <summary>Host simulates the heart and pulse box; clients only render locally.</summary>
[HarmonyPatch(typeof(BlueHeart))]
static class BlueHeart_MultiplayerPatch {
    /// <summary>
    /// Time.time before which a non-pulse update is not sent, so routine updates go out at most
    /// every 0.1 s.
    /// </summary>
    static float _nextPulseSend;
    /// <summary>
    /// Incremented once per real heartbeat; clients treat a changed value as a beat, so a lost
    /// packet is caught up by the next update that carries the new serial.
    /// </summary>
    static ushort _pulseSerial;
    /// <summary>
    /// Incremented for every packet sent, so clients can drop duplicate or out-of-order unreliable
    /// packets.
    /// </summary>
    static ushort _sendSeq;

    /// <summary>Client pulse clock — driven by host wall time, not local Time.time drift.</summary>
    static float _clientTime;
    /// <summary>
    /// Host speed multiplier from the last packet, used to extrapolate _clientTime between packets.
    /// </summary>
    static float _clientRate = 1f;
    static float _clientRecvAt;
    /// <summary>
    /// Last host serial seen, compared with each new packet to detect a beat.
    /// </summary>
    static ushort _clientSerial;
    static ushort _clientSeq;
    /// <summary>
    /// Set by a pulse packet and consumed once by UpdatePrefix to play the beat sound on the
    /// client.
    /// </summary>
    static bool _clientHasPulse;
    static bool _clientHeartbeat;
    static Vector2 _clientHeartPos;
    static bool _clientHasHeartPos;

    /// <summary>
    /// Debug summary of the client pulse state; age is the number of seconds since the last host
    /// packet arrived.
    /// </summary>
    internal static string PulseClock() {
        if (!_clientHasPulse) return "has=0";
        return $"has=1 t={_clientTime:0.00} rate={_clientRate:0.00} age={(Time.time - _clientRecvAt):0.00} serial={_clientSerial} heart={(_clientHasHeartPos ? $"{_clientHeartPos.x:0.0},{_clientHeartPos.y:0.0}" : "-")}";
    }

    static void HostSendPulse(float timeSincePulsed, float rate, bool pulsed, Vector2 heartPos) {
        // A pulse frame always sends at once and restarts the 0.1 s throttle; other frames return
        // until the throttle expires.
        if (!Net.IsServer) return;
        if (pulsed) {
            _pulseSerial++;
            DraraVan.FindTheBug.Say("pulse", $"host-bang serial={_pulseSerial} t={timeSincePulsed:0.00} rate={rate:0.00} pos={heartPos.x:0.0},{heartPos.y:0.0}");
        }
        else if (Time.time < _nextPulseSend) return;
        _nextPulseSend = Time.time + 0.1f;
        NetDataWriter w = Net.CreateWriter(NetmsgId.CLIENT_BlueHeartPulse);
        w.Put(timeSincePulsed);
        w.Put(rate);
        w.Put(_pulseSerial);
        // Pre-increment, so the first packet carries seq 1 and each later packet is one higher.
        w.Put(++_sendSeq);
        w.Put(heartPos.x);
        w.Put(heartPos.y);
        // Unreliable delivery is enough because the serial and the absolute pulse time are sent
        // again in every later packet.
        Net.Server_SendToClients(DeliveryMethod.Unreliable, w, ServerMain.AllClientIdsExceptHost);
    }

    [ClientReceiver(NetmsgId.CLIENT_BlueHeartCutscene, true)]
    static void Client_BlueHeartCutscene(knetid _src, NetDataReader reader) {
        reader.Get(out bool start);
        var heart = BlueHeart.main;
        if (!start || heart == null) return;
        // The host has already started its own cutscene in UpdatePrefix, so it ignores its own
        // announcement.
        if (Net.IsServer) return;

        // Set before the started check so that, for the rest of the cutscene, UpdatePrefix skips
        // the proximity line and MpCutscene plays the obtain sound, which the host plays in its
        // trigger code.
        BlueHeartMp.ClientCutsceneFromHost = true;
        var tr = Traverse.Create(heart);
        // Guards against a repeated announcement starting a second coroutine.
        if (tr.Field<bool>("cutsceneStarted").Value) return;
        tr.Field<bool>("cutsceneStarted").Value = true;

        Body? local = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (local != null) local.forceNoMovement = true;
        if (PlayerCamera.main != null) PlayerCamera.main.SetTimeScale(PlayerCamera.SpeedType.CUTSCENE, false, true);
        // Routed through CutscenePrefix, so the client runs MpCutscene with the same timing as the
        // host.
        heart.StartCoroutine(heart.Cutscene());
    }

    [ClientReceiver(NetmsgId.CLIENT_BlueHeartPulse, true)]
    static void Client_BlueHeartPulse(knetid _src, NetDataReader reader) {
        reader.Get(out float timeSincePulsed);
        reader.Get(out float rate);
        reader.Get(out ushort serial);
        reader.Get(out ushort seq);
        reader.Get(out float hx);
        reader.Get(out float hy);
        // The difference is cast to short so that wraparound still counts as newer, e.g. seq 2
        // after 65535 gives (short)(2 - 65535) = 3 and is kept, while a repeated seq gives 0 and
        // is dropped.
        if (_clientHasPulse && (short)(seq - _clientSeq) <= 0) return;
        // The first packet never plays a beat because there is no earlier serial to compare with.
        if (_clientHasPulse && serial != _clientSerial) {
            _clientHeartbeat = true;
            DraraVan.FindTheBug.Say("pulse", $"client-bang serial={serial} seq={seq} t={timeSincePulsed:0.00} pos={hx:0.0},{hy:0.0}");
        }
        if (!_clientHasPulse) DraraVan.FindTheBug.Say("pulse", $"client-first serial={serial} seq={seq} t={timeSincePulsed:0.00} pos={hx:0.0},{hy:0.0}");
        _clientHasPulse = true;
        _clientTime = timeSincePulsed;
        _clientRate = rate;
        _clientRecvAt = Time.time;
        _clientSerial = serial;
        _clientSeq = seq;
        _clientHeartPos = new Vector2(hx, hy);
        _clientHasHeartPos = true;
    }

    [HarmonyPrefix]
    [HarmonyPatch("Update")]
    static bool UpdatePrefix(BlueHeart __instance) {
        // Without a session the vanilla Update runs; otherwise returning false skips it on every
        // path below.
        if (!Net.IsRunning) return true;
        // Throttled internally to once per second, and runs before the world-generation check.
        if (Net.IsServer) BlueHeartMp.Server_EnsureAllMissingCargoOnAscent();
        if (WorldGeneration.world != null && WorldGeneration.world.generatingWorld) return false;

        var tr = Traverse.Create(__instance);

        // Runs once per heart instance and also clears the stored client pulse, so a new heart
        // does not reuse the position or clock of an earlier one.
        if (!tr.Field<bool>("didTrapRemoval").Value) {
            tr.Field<bool>("didTrapRemoval").Value = true;
            _clientHasPulse = false;
            _clientHasHeartPos = false;
            // Box from 64 units left of and below the heart to 32 units right of and above it, on
            // the Ground layer; cargo drill buildings in it are kept.
            foreach (Collider2D col in Physics2D.OverlapAreaAll(
                __instance.transform.position + new Vector3(-64f, -64f),
                __instance.transform.position + new Vector3(32f, 32f),
                LayerMask.GetMask("Ground"))) {
                if (col.TryGetComponent(out BuildingEntity ent) && !BlueHeartMp.IsProtectedCargoDrillBuilding(ent))
                    Object.Destroy(ent.gameObject);
            }
        }

        bool cutsceneStarted = tr.Field<bool>("cutsceneStarted").Value;

        // Only the host looks for a trigger, and it needs a standing, living body within
        // TriggerRange.
        if (!cutsceneStarted && Net.IsServer) {
            Body? trigger = BlueHeartMp.FindTriggerBody(__instance.transform.position);
            if (trigger != null) {
                tr.Field<bool>("cutsceneStarted").Value = true;
                List<Body> participants = BlueHeartMp.CollectAllBodies();
                // Falls back to the triggering body so that at least one body is teleported and
                // later gets cargo.
                if (participants.Count == 0) participants.Add(trigger);
                BlueHeartMp.HostTeleportNearby(__instance, participants);
                BlueHeartMp.HostAnnounceCutscene();
                PlayerCamera.main.SetTimeScale(PlayerCamera.SpeedType.CUTSCENE, false, true);
                __instance.StartCoroutine(__instance.Cutscene());
                if (!WorldGeneration.GetRunSettingBool("endless") && trigger.talker != null)
                    trigger.talker.Talk(Locale.GetCharacter("cargo2"), null, false, false);
                Sound.Play("blueHeartObtain", Vector2.zero, true, false, null, 1f, 1f, true, true);
            }
        }

        Body? cam = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (cam == null) return false;

        Vector2 origPos = tr.Field<Vector2>("origPos").Value;
        float pulseSpeedAdd = tr.Field<float>("pulseSpeedAdd").Value;
        float timeSincePulsed = tr.Field<float>("timeSincePulsed").Value;
        float pulseTime = tr.Field<float>("pulseTime").Value;
        bool wasClose = tr.Field<bool>("wasClose").Value;
        Material mat = tr.Field<Material>("mat").Value;

        // Distances are divided by 500, so 0.075 is 37.5 units, 0.06 is 30 units and 0.5 is 250
        // units.
        float distFromCam = Vector2.Distance(__instance.transform.position, cam.transform.position) / 500f;
        float heightFromCam = Mathf.Max(cam.transform.position.y - __instance.transform.position.y, 0f) / 500f;
        if (distFromCam < 0.075f)
            PlayerCamera.main.customLookPos = Vector2.Lerp(__instance.transform.position + Vector3.up * 3f, cam.transform.position, distFromCam / 0.075f);
        // wasClose is stored on the heart, so the happiness bonus and line happen once per heart.
        if (!wasClose && distFromCam < 0.06f) {
            tr.Field<bool>("wasClose").Value = true;
            cam.happiness += 5f;
            if (!WorldGeneration.GetRunSettingBool("endless") && !cutsceneStarted && !BlueHeartMp.ClientCutsceneFromHost)
                cam.talker.Talk(Locale.GetCharacter("cargo1"), null, false, false);
        }
        // The cutscene volume is 0 within 50 units and reaches 1 at about 66.7 units, since
        // (0.1333 - 0.1) * 30 is about 1.
        if (MusicManager.main != null)
            MusicManager.main.cutsceneVolMult = Mathf.Clamp01((distFromCam - 0.1f) * 30f);

        // Within 250 units the speed rises linearly, e.g. at distance 0 it is 4 plus
        // pulseSpeedAdd.
        float speed = 1f + pulseSpeedAdd;
        if (distFromCam < 0.5f)
            speed += (0.5f - distFromCam) * 6f;

        // Host owns the real pulse time; clients extrapolate from the last host update.
        bool isHost = Net.IsServer;
        if (isHost) {
            timeSincePulsed += Time.deltaTime * speed;
            // The countdown falls with the square of speed, so beats come faster close in, e.g.
            // speed 4 drains it 16 times faster than speed 1.
            pulseTime -= Time.deltaTime * (speed * speed);
            tr.Field<float>("timeSincePulsed").Value = timeSincePulsed;
            tr.Field<float>("pulseTime").Value = pulseTime;
            bool pulsed = false;
            if (pulseTime < 0f) {
                __instance.Pulse();
                pulsed = true;
                timeSincePulsed = 0f;
                Sound.Play("blueheartbeat", __instance.transform.position, true, false, null, 1f - distFromCam, 1f, false, false);
            }
            // On a beat frame the sent time is 0, so clients restart their wave together with the
            // host.
            float sendTime = timeSincePulsed;
            HostSendPulse(sendTime, speed, pulsed, origPos);
        } else if (_clientHasPulse) {
            // During the cutscene MpCutscene moves origPos upward, so the host position is no
            // longer copied and the two do not fight.
            if (_clientHasHeartPos && !cutsceneStarted) {
                origPos = _clientHeartPos;
                tr.Field<Vector2>("origPos").Value = origPos;
            }
            float extrap = Time.time - _clientRecvAt;
            // Example: a host time of 1.2 at rate 2 received 0.05 s ago gives 1.2 + 0.05 * 2 =
            // 1.3.
            timeSincePulsed = _clientTime + extrap * _clientRate;
            if (_clientHeartbeat) {
                _clientHeartbeat = false;
                Sound.Play("blueheartbeat", __instance.transform.position, true, false, null, 1f - distFromCam, 1f, false, false);
            }
        }

        float shaderDist = timeSincePulsed * 50f;
        float shaderEdgeSize = 0.5f + distFromCam * 8f;
        // The wave fades over 10 s of pulse time and with camera height above the heart, e.g. t =
        // 5 at equal height gives alpha 0.5, then 0.125 once cubed.
        float alpha = (1f - heightFromCam) * Mathf.Clamp01((10f - timeSincePulsed) * 0.1f);
        if (mat != null) {
            mat.SetFloat("_DesiredDistance", shaderDist);
            mat.SetFloat("_EdgeSize", shaderEdgeSize);
            mat.SetColor("_Color", Color.cyan.WithAlpha(alpha * alpha * alpha));
        }

        // The heart is redrawn each frame at origPos with a jitter of up to 0.1 units, so origPos
        // holds the true centre.
        __instance.transform.position = origPos + Random.insideUnitCircle * 0.1f;
        __instance.transform.localScale = new Vector2(1f + Mathf.Sin(Time.time * 3f) * 0.25f + Random.value * pulseSpeedAdd, 1);
        return false;
    }

    /// <summary>Every client must join the cutscene when the host announces it, then play vanilla timing.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(nameof(BlueHeart.Cutscene))]
    static bool CutscenePrefix(BlueHeart __instance, ref IEnumerator __result) {
        // With a session, every caller of Cutscene, including vanilla code, gets MpCutscene
        // instead.
        if (!Net.IsRunning) return true;
        __result = MpCutscene(__instance);
        return false;
    }

    static IEnumerator MpCutscene(BlueHeart heart) {
        // Only clients started by the host play the obtain sound here; the host played it when it
        // found the trigger.
        if (BlueHeartMp.ClientCutsceneFromHost)
            Sound.Play("blueHeartObtain", Vector2.zero, true, false, null, 1f, 1f, true, true);

        Sound.Play("blueheartsfx", heart.transform.position, true);

        var tr = Traverse.Create(heart);
        Vector2 oldPos = tr.Field<Vector2>("origPos").Value;
        Vector2 newPos = oldPos + Vector2.up * 7f;
        Light2D? light = heart.GetComponent<Light2D>();
        float timer = 0f;
        // Over 5 s the heart rises 7 units with quadratic easing, pulseSpeedAdd grows by 1.5 per
        // second, and the Observer distance falls from 50 to 5.
        while (timer < 5f) {
            timer += Time.deltaTime;
            tr.Field<float>("pulseSpeedAdd").Value += Time.deltaTime * 1.5f;
            tr.Field<Vector2>("origPos").Value = Vector2.Lerp(oldPos, newPos, (timer * 0.2f).InQuad());
            if (light != null) light.intensity = 3f + timer * 30f * (timer * 0.2f).InQuint();
            if (Observer.main != null) Observer.main.distance = 50f - timer * 9f;
            yield return null;
        }

        Vector2 gorePos = heart.transform.position;
        if (PlayerCamera.main != null)
            PlayerCamera.main.StartCoroutine(PlayerCamera.main.CommenceBlinding());
        // Unity destroys objects at the end of the frame and no yield follows, so the rest of this
        // coroutine still runs this frame.
        Object.Destroy(heart.gameObject);

        if (!WorldGeneration.GetRunSettingBool("endless")) {
            // Cargo is applied only on the host; clients receive the health changes through
            // MedicalSync.
            if (Net.IsServer)
                BlueHeartMp.HostEmbedAffected(PlayerCamera.main != null ? PlayerCamera.main.body : null, gorePos);
            SteamManager.TryUnlockAchievement("MILLIONSTOONE", false);
            if (MusicManager.main != null) MusicManager.main.cutsceneVolMult = 0f;
        } else if (Net.IsServer) {
            Sound.Play("observerlaugh", heart.transform.position);
            if (MusicManager.main != null) {
                MusicManager.main.cutsceneVolMult = 1f;
                MusicManager.main.StopSong();
            }
            // In endless mode only the host resets depth and regenerates the world, and the loop
            // count picks the player's line and eye effects.
            WorldGeneration.world.biomeDepth = 0;
            WorldGeneration.world.StartCoroutine(WorldGeneration.world.RegenerateWorld(false));
            Body? plrBody = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (plrBody != null)
            switch (WorldGeneration.world.endlessLoops) {
                case 0:
                    plrBody.talker.TalkDelayed(12f, Locale.GetCharacter("endlessloop0"), null, false, true, -1);
                    plrBody.eyePanicTime = 11f;
                    plrBody.eyeScareTime = 20f;
                    break;
                case 1:
                    plrBody.talker.TalkDelayed(12f, Locale.GetCharacter("endlessloop1"), null, false, true, -1);
                    plrBody.eyeCloseTime = 15f;
                    plrBody.eyeScareTime = 20f;
                    SteamManager.TryUnlockAchievement("ROUNDANDROUNDWEGO", false);
                    break;
                case 2:
                    plrBody.talker.TalkDelayed(12f, Locale.GetCharacter("endlessloop2"), null, false, true, -1);
                    plrBody.StartCoroutine(plrBody.Cry());
                    break;
                case 3:
                    plrBody.talker.TalkDelayed(12f, Locale.GetCharacter("endlessloop3"), null, false, true, -1);
                    plrBody.eyeScareTime = 12f;
                    break;
                default:
                    plrBody.talker.TalkDelayed(12f, Locale.GetCharacter("endlessloopdefault"), null, false, true, -1);
                    break;
            }
            WorldGeneration.world.endlessLoops++;
        }

        // Releases every player body frozen by the teleport or by the client cutscene handler.
        foreach (var (body, _) in ScavPlayer.BodyToPlayerDict) {
            if (body != null) body.forceNoMovement = false;
        }

        // Cleared last, so the next heart's proximity line and sounds follow normal rules.
        BlueHeartMp.ClientCutsceneFromHost = false;
    }
}
