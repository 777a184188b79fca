/*
 * Runs a ceiling turret in networked play so that only the host decides where it aims and when it
 * fires. The Update prefix sends the host into Tick and clients into ClientBarrel, and skips the
 * game's own Update in both cases. Tick picks the nearest qualifying player with PickTarget, which
 * uses the per-body samples kept by MovingFast, steers the gun with a damped spring and fires once
 * the sight timer passes 0.7. It then logs through NoteGun and hands the result to Publish, which
 * writes a "ceiling_gun" command. The handler registered in InitGuns reads that command in the
 * same field order and calls ApplyRemote, which stores the state on a CeilingTurretClient for
 * ClientBarrel to animate and replays each shot with body damage suppressed.
 */
using CasualtiesTogetherUtils;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using LiteEntitySystem;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together
{
    /// <summary>
    /// Host owns the ceiling turret: it scans every living player, aims, fires and broadcasts the
    /// gun's angle and shots. Clients only animate the barrel, the eye and the motor from what
    /// arrives.
    /// </summary>
    [HarmonyPatch(typeof(CeilingTurret), "Update")]
    static class CeilingTurret_Update_HostSim_MultiplayerPatch
    {
        /// <summary>
        /// Returning false skips the game's Update; while networking is not running, true lets the
        /// single-player logic run unchanged.
        /// </summary>
        static bool Prefix(CeilingTurret __instance)
        {
            if (!Net.IsRunning)
                return true;

            // Any peer that is not the server only animates from the state the host sends and
            // never picks targets or fires.
            if (!Net.IsServer)
            {
                CeilingTurretHostSim.ClientBarrel(__instance);
                return false;
            }

            // The host runs the full simulation in place of the game's Update.
            CeilingTurretHostSim.Tick(__instance);
            return false;
        }
    }

    /// <summary>
    /// Holds the last state a client received for this turret; ApplyRemote adds it on the first
    /// message and ClientBarrel reads it every frame.
    /// </summary>
    internal sealed class CeilingTurretClient : MonoBehaviour
    {
        public bool Seeing;
        public float TimeSaw;
    }

    internal static class CeilingTurretHostSim
    {
        /// <summary>What we last broadcast per turret: angle, so a turning gun is told at a steady
        /// trickle and a still one stays silent, and the resting state, so the final "nothing seen"
        /// edge always reaches the clients and a turret the host stopped scanning cannot stay lit.</summary>
        private struct SentAim { public float Angle; public float Next; public bool Seeing; }
        /// <summary>
        /// Keyed by GetInstanceID and written only when a message is actually sent, so Angle and
        /// Next describe the last broadcast rather than the last tick.
        /// </summary>
        private static readonly Dictionary<int, SentAim> Sent = new Dictionary<int, SentAim>();
        /// <summary>
        /// Passed by reference to StaleIds.Prune together with Sent.
        /// </summary>
        private static int _sentPruneAt = 8;

        /// <summary>
        /// Turret list from FindObjectsByType, reused by FindNear until more than 45 frames have
        /// passed since _cachedFrame.
        /// </summary>
        private static CeilingTurret[] _cached;
        private static int _cachedFrame = -1;

        // ---- diagnostics ------------------------------------------------------------------
        private struct GunNote { public bool Seeing; public float Next; public bool Intro; }
        /// <summary>
        /// Last log state per turret, used by NoteGun to throttle its output.
        /// </summary>
        private static readonly Dictionary<int, GunNote> _notes = new Dictionary<int, GunNote>();
        /// <summary>
        /// Last position sample per body, read and written by MovingFast.
        /// </summary>
        private static readonly Dictionary<int, MoveSample> _moveSample = new Dictionary<int, MoveSample>();
        private static int _notesPruneAt = 8;
        private static int _movePruneAt = 8;
        private struct MoveSample { public Vector2 Pos; public float Time; public bool Fast; }

        internal static void Tick(CeilingTurret ct)
        {
            if (ct == null)
                return;

            var tv = Traverse.Create(ct);
            // timeSinceShot grows every tick and is set back to 0 on a shot; the barrel curve
            // evaluated at it drives the recoil of lowerGun.
            float timeSinceShot = tv.Field("timeSinceShot").GetValue<float>() + Time.deltaTime;
            tv.Field("timeSinceShot").SetValue(timeSinceShot);

            Transform lowerGun = ct.lowerGun;
            if (lowerGun != null && ct.barrelAnimCurve != null)
                lowerGun.localPosition = new Vector2(0f, ct.barrelAnimCurve.Evaluate(timeSinceShot));

            Body target = PickTarget(ct, out bool seeing);

            // The private fields are read once here, changed as locals and written back further
            // down; timeSawMovement is the sight timer that triggers a shot.
            float timeSaw = tv.Field("timeSawMovement").GetValue<float>();
            float desiredAngle = tv.Field("desiredAngle").GetValue<float>();
            float gunVelocity = tv.Field("gunVelocity").GetValue<float>();
            float gunAngle = tv.Field("gunAngle").GetValue<float>();
            AudioSource source = tv.Field("source").GetValue<AudioSource>();

            // For an alwaysSee turret the open light flickers with PingPong scaled by timeSaw × 5,
            // so it brightens as the timer builds; for example, timeSaw 0.2 gives a peak intensity
            // of 1.0.
            if (ct.alwaysSee && ct.openLight != null)
                ct.openLight.intensity = Mathf.PingPong(Time.time * 10f, 1f) * timeSaw * 5f;

            if (seeing && target != null)
            {
                Vector2 toTarget = target.transform.position - ct.transform.position;
                desiredAngle = Vector2.SignedAngle(Vector2.down, toTarget.normalized);
                if (ct.lights != null)
                    ct.lights.enabled = true;
                // An alwaysSee turret fills the timer at 0.3 per second instead of 1, so it needs
                // about 2.3 s of sight rather than 0.7 s to pass the 0.7 firing threshold.
                timeSaw += Time.deltaTime * (ct.alwaysSee ? 0.3f : 1f);

                // When biomeDepth is 11, a sighting keeps the camera's threatMusicTime at 2.
                if (WorldGeneration.world != null && WorldGeneration.world.biomeDepth == 11 && PlayerCamera.main != null)
                    PlayerCamera.main.threatMusicTime = 2f;

                if (source != null)
                    source.volume = Mathf.MoveTowards(source.volume, 1f, Time.deltaTime * 3f);
            }
            else
            {
                // Losing sight resets the timer only for a normal turret; an alwaysSee turret
                // keeps its partial timer.
                if (!ct.alwaysSee)
                    timeSaw = 0f;
                if (ct.lights != null)
                    ct.lights.enabled = Mathf.PingPong(Time.time, 0.2f) > 0.1f;
                if (source != null)
                    source.volume = Mathf.MoveTowards(source.volume, 0f, Time.deltaTime * 3f);
            }

            if (source != null)
            {
                // A volume faded to zero stops the source, and any volume above zero starts it
                // again. Pitch rises with the timer, from 0.5 at timeSaw 0 to 1.55 at 0.7.
                if (source.volume > 0f && !source.isPlaying)
                    source.Play();
                if (source.volume <= 0f && source.isPlaying)
                    source.Stop();
                source.pitch = 0.5f + timeSaw * 1.5f;
            }

            // The spring clamps the error to ±30 degrees, scales it by 15 into acceleration, then
            // damps velocity by 1/(1+dt). For example, with desired 60, angle 0 and dt 0.02, the
            // error clamps to 30, velocity gains 9, damps to about 8.82, and the angle moves about
            // 0.18 degrees.
            float gunTurn = Mathf.Clamp(desiredAngle - gunAngle, -30f, 30f);
            gunVelocity += gunTurn * Time.deltaTime * 15f;
            gunVelocity *= 1f / (1f + Time.deltaTime);
            gunAngle += gunVelocity * Time.deltaTime;
            // The gun stays within ±80 degrees even when desiredAngle, measured by SignedAngle
            // from straight down, lies beyond that.
            gunAngle = Mathf.Clamp(gunAngle, -80f, 80f);
            if (ct.upperGun != null)
            {
                ct.upperGun.eulerAngles = new Vector3(0f, 0f, gunAngle);
                // After rotating, upperGun is placed 0.75 units against its own up direction so
                // that it swings about the mount.
                ct.upperGun.localPosition = ct.upperGun.up * -0.75f;
            }

            tv.Field("desiredAngle").SetValue(desiredAngle);
            tv.Field("gunVelocity").SetValue(gunVelocity);
            tv.Field("gunAngle").SetValue(gunAngle);

            // timeSawAfterShot keeps the value from before the reset, so the log reports the timer
            // that triggered the shot.
            bool fired = false;
            float timeSawAfterShot = timeSaw;
            // A shot needs a current target, a timer above 0.7 and a conscious target; an
            // unconscious body is still tracked but never shot. Firing resets both timers.
            if (seeing && target != null && timeSaw > 0.7f && target.conscious)
            {
                timeSaw = 0f;
                tv.Field("timeSinceShot").SetValue(0f);
                fired = true;
                // Without lowerGun, fired is still true and is broadcast, but the host plays no
                // sound and runs no shot.
                if (lowerGun != null)
                {
                    Sound.Play("rifleshot", lowerGun.position);
                    TurretScript.Shoot(new FireInfo
                    {
                        pos = lowerGun.position,
                        dir = -lowerGun.up,
                        ignoreTrans = ct.transform,
                        playerDamageMultiplier = 1f
                    });
                }
            }
            tv.Field("timeSawMovement").SetValue(timeSaw);

            NoteGun(ct, target, seeing, fired ? timeSawAfterShot : timeSaw, fired);

            // Without lowerGun, the shot origin and direction fall back to the turret's position
            // and straight down, and these are the values clients replay.
            Vector2 shotPos = lowerGun != null ? (Vector2)lowerGun.position : (Vector2)ct.transform.position;
            Vector2 shotDir = lowerGun != null ? (Vector2)(-lowerGun.up) : Vector2.down;
            Publish(ct, gunAngle, fired, seeing, timeSaw, shotPos, shotDir);
        }

        /// <summary>
        /// Sends only while remote clients exist and something is worth telling: a shot, the tick
        /// on which sight is lost, or, while seeing, a first message, a turn of more than 3 degrees
        /// or the expiry of the Next timer. A turret that is not seeing and did not just lose sight
        /// stays silent.
        /// </summary>
        private static void Publish(CeilingTurret ct, float angle, bool fired, bool seeing, float timeSaw,
            Vector2 shotPos, Vector2 shotDir)
        {
            if (ct == null || ServerMain.AllClientIdsExceptHost == null ||
                ServerMain.AllClientIdsExceptHost.Count == 0)
                return;

            int key = ct.GetInstanceID();
            bool had = Sent.TryGetValue(key, out SentAim resting);
            // Measured against the last sent state, so the loss of sight is reported once, on the
            // first tick after a broadcast that said seeing.
            bool sighted = had && resting.Seeing && !seeing;
            // DeltaAngle handles wrap-around; a last sent angle of 10 against a current 14 gives
            // 4, which counts as moved.
            bool moved = had && Mathf.Abs(Mathf.DeltaAngle(resting.Angle, angle)) > 3f;

            if (!(fired || sighted || (seeing && (!had || moved || Time.time >= resting.Next))))
                return;

            StaleIds.Prune<CeilingTurret, SentAim>(Sent, ref _sentPruneAt);
            // After a shot the next aim-only update may follow after 0.05 s instead of 0.2 s.
            Sent[key] = new SentAim { Angle = angle, Next = Time.time + (fired ? 0.05f : 0.2f), Seeing = seeing };

            // id stays 0 when the turret has no sync info, and receivers then fall back to the
            // position written next.
            ushort id = 0;
            if (NetObjectRegistry.TryGetSyncInfo(ct.gameObject, out SyncInfo info) && info != null)
                id = (ushort)info.syncId;

            // The field order must match the reader in InitGuns: id, position, angle, seeing,
            // timeSaw, fired, then shot position and direction only when fired is true.
            var writer = Multiplayer.CreateNamedWriter("CustomCommand");
            writer.Put("ceiling_gun");
            writer.Put(id);
            // The position rides along for the id=0 path. New fields may only ever be APPENDED
            // and read back in the same order.
            writer.Put((Vector2)ct.transform.position);
            writer.Put(angle);
            writer.Put(seeing);
            writer.Put(timeSaw);
            writer.Put(fired);
            if (fired)
            {
                writer.Put(shotPos);
                writer.Put(shotDir);
            }

            // Shots and the loss of sight go reliable so every bang and the resting state arrive.
            // Aim goes unreliable since each update replaces the last. A shot carries its own
            // position and direction, so order does not matter.
            var method = (fired || sighted) ? DeliveryMethod.ReliableUnordered : DeliveryMethod.Unreliable;
            IEnumerable<knetid> receivers = ServerMain.AllClientIdsExceptHost;
            Net.Server_SendToClients(in method, in writer, in receivers);
        }

        /// <summary>
        /// Looks the turret up by sync id first, then as the nearest turret within 8 units of the
        /// sent position, and reports a miss through DraraVan.FindTheBug. Even when no turret is
        /// found, a shot still plays its sound and runs TurretScript.Shoot from the sent position
        /// and direction.
        /// </summary>
        public static void ApplyRemote(ushort syncId, Vector2 pos, float angle, bool seeing, float timeSaw,
            bool fired, Vector2 shotPos, Vector2 shotDir)
        {
            CeilingTurret turret = FindById(syncId);
            if (turret == null)
                turret = FindNear(pos);
            if (turret == null)
                DraraVan.FindTheBug.NoteTurretMiss(syncId, pos, seeing, fired);

            if (turret != null)
            {
                Pose(turret, angle);
                var client = turret.GetComponent<CeilingTurretClient>();
                if (client == null)
                    client = turret.gameObject.AddComponent<CeilingTurretClient>();
                client.Seeing = seeing;
                client.TimeSaw = timeSaw;
                if (fired)
                {
                    // Resetting timeSinceShot restarts the barrel recoil that ClientBarrel plays
                    // from the curve on later frames.
                    Traverse.Create(turret).Field("timeSinceShot").SetValue(0f);
                    if (turret.lowerGun != null && turret.barrelAnimCurve != null)
                        turret.lowerGun.localPosition = new Vector2(0f, turret.barrelAnimCurve.Evaluate(0f));
                }
            }

            if (!fired)
                return;

            // A near-zero direction, with squared length under 0.01, is replaced by straight down
            // before the shot.
            if (shotDir.sqrMagnitude < 0.01f)
                shotDir = Vector2.down;

            DraraVan.FindTheBug.NoteTurretBang(turret, shotPos, seeing);
            Sound.Play("rifleshot", shotPos);
            if (WorldGeneration.world != null && WorldGeneration.world.biomeDepth == 11 && PlayerCamera.main != null)
                PlayerCamera.main.threatMusicTime = 2f;

            // SuppressBodyDamage is set only for the duration of this shot; the finally block
            // clears it even if Shoot throws, so later calls do not see it set.
            TurretScript_Shoot_MultiplayerPatch.SuppressBodyDamage = true;
            try
            {
                TurretScript.Shoot(new FireInfo
                {
                    pos = shotPos,
                    dir = shotDir,
                    ignoreTrans = turret != null ? turret.transform : null,
                    playerDamageMultiplier = 1f
                });
            }
            finally
            {
                TurretScript_Shoot_MultiplayerPatch.SuppressBodyDamage = false;
            }
        }

        /// <summary>
        /// Writes the received angle into gunAngle, which ClientBarrel reads every frame, so the
        /// gun holds that angle between messages.
        /// </summary>
        private static void Pose(CeilingTurret ct, float angle)
        {
            Traverse.Create(ct).Field("gunAngle").SetValue(angle);
            if (ct.upperGun == null)
                return;
            ct.upperGun.eulerAngles = new Vector3(0f, 0f, angle);
            ct.upperGun.localPosition = ct.upperGun.up * -0.75f;
        }

        /// <summary>What a CLIENT runs instead of `Update`: the barrel, the eye and the motor. The
        /// angle and the firing come down from the host and are never worked out here.</summary>
        internal static void ClientBarrel(CeilingTurret ct)
        {
            if (ct == null)
                return;

            var client = ct.GetComponent<CeilingTurretClient>();
            // Before any message arrives there is no component, and the turret shows as not seeing
            // with a timer of 0.
            float timeSaw = client != null ? client.TimeSaw : 0f;
            bool seeing = client != null && client.Seeing;

            if (ct.upperGun != null)
            {
                float gunAngle = Traverse.Create(ct).Field("gunAngle").GetValue<float>();
                ct.upperGun.eulerAngles = new Vector3(0f, 0f, gunAngle);
                ct.upperGun.localPosition = ct.upperGun.up * -0.75f;
            }

            if (ct.lowerGun != null && ct.barrelAnimCurve != null)
            {
                var tv = Traverse.Create(ct);
                float timeSinceShot = tv.Field("timeSinceShot").GetValue<float>() + Time.deltaTime;
                tv.Field("timeSinceShot").SetValue(timeSinceShot);
                ct.lowerGun.localPosition = new Vector2(0f, ct.barrelAnimCurve.Evaluate(timeSinceShot));
            }

            if (ct.alwaysSee && ct.openLight != null)
                ct.openLight.intensity = Mathf.PingPong(Time.time * 10f, 1f) * timeSaw * 5f;

            if (ct.lights != null)
                ct.lights.enabled = seeing || Mathf.PingPong(Time.time, 0.2f) > 0.1f;

            AudioSource source = ct.source;
            if (source == null)
                return;
            // The volume moves 3 per second toward 1 while seeing and toward 0 otherwise, so a
            // full fade takes a third of a second.
            source.volume = Mathf.MoveTowards(source.volume, seeing ? 1f : 0f, Time.deltaTime * 3f);
            if (source.volume > 0f && !source.isPlaying)
                source.Play();
            if (source.volume <= 0f && source.isPlaying)
                source.Stop();
            source.pitch = 0.5f + timeSaw * 1.5f;
        }

        private static CeilingTurret FindNear(Vector2 pos)
        {
            // The turret list is refreshed at most every 45 frames, so a turret created after a
            // scan is found only once the list refreshes.
            if (_cached == null || Time.frameCount - _cachedFrame > 45)
            {
                _cached = UnityEngine.Object.FindObjectsByType<CeilingTurret>(FindObjectsSortMode.None);
                _cachedFrame = Time.frameCount;
            }
            CeilingTurret best = null;
            // Only turrets strictly closer than 8 units qualify; the nearest one wins and
            // destroyed entries are skipped.
            float bestSqr = 8f * 8f;
            for (int i = 0; i < _cached.Length; i++)
            {
                CeilingTurret ct = _cached[i];
                if (ct == null)
                    continue;
                float sqr = ((Vector2)ct.transform.position - pos).sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    best = ct;
                }
            }
            return best;
        }

        [CTPostInit]
        private static void InitGuns()
        {
            // The handler is registered once at post-init and replaces any earlier entry under the
            // same name.
            ClientMain.ClientCustomCommandsDict["ceiling_gun"] = (cmd, reader) =>
            {
                // Reads in the order Publish writes; shot position and direction are read only
                // when fired is set, otherwise they default to the sent position and straight
                // down.
                reader.Get(out ushort id);
                reader.Get(out Vector2 pos);
                reader.Get(out float angle);
                reader.Get(out bool seeing);
                reader.Get(out float timeSaw);
                reader.Get(out bool fired);

                Vector2 shotPos = pos;
                Vector2 shotDir = Vector2.down;
                if (fired)
                {
                    reader.Get(out shotPos);
                    reader.Get(out shotDir);
                }

                ApplyRemote(id, pos, angle, seeing, timeSaw, fired, shotPos, shotDir);
            };
        }

        private static CeilingTurret FindById(ushort syncId)
        {
            // An id of 0 means no sync id was sent. The component is looked for on the object
            // first, then in its children, including inactive ones.
            if (syncId == 0)
                return null;
            if (!NetObjectRegistry.TryGetSyncInfo((knetid)syncId, out SyncInfo info) || info == null || info.go == null)
                return null;
            var ct = info.go.GetComponent<CeilingTurret>();
            if (ct == null)
                ct = info.go.GetComponentInChildren<CeilingTurret>(true);
            return ct;
        }

        /// <summary>
        /// Keeps the nearest living player body below the turret that is moving fast (or any body,
        /// for an `alwaysSee` turret) and has a clear line from the turret through the ground layer.
        /// </summary>
        private static Body PickTarget(CeilingTurret ct, out bool seeing)
        {
            seeing = false;
            Body best = null;
            float bestSqr = float.MaxValue;
            // Players at or above the turret's height are skipped, and a normal turret ignores
            // bodies that MovingFast does not judge fast. The winner is the closest body by
            // squared distance.
            int mask = LayerMask.GetMask("Ground");

            foreach (ScavPlayer player in ScavPlayer.AllLivingPlayers)
            {
                if (player == null || player.body == null)
                    continue;
                Body body = player.body;
                if (body.transform.position.y >= ct.transform.position.y)
                    continue;
                if (!ct.alwaysSee && !MovingFast(body))
                    continue;

                bool clear = true;
                // Hits on the turret's own transform are ignored, and any other Ground hit along
                // the line blocks sight of that body.
                var hits = Physics2D.LinecastAll(ct.transform.position, body.transform.position, mask);
                for (int i = 0; i < hits.Length; i++)
                {
                    if (hits[i].transform != ct.transform)
                    {
                        clear = false;
                        break;
                    }
                }
                if (!clear)
                    continue;

                float sqr = ((Vector2)body.transform.position - (Vector2)ct.transform.position).sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    best = body;
                }
            }

            seeing = best != null;
            return best;
        }

        /// <summary>
        /// Writes a log line the first time a turret is seen, on a shot, on a change in seeing, or
        /// at most every 0.5 s while seeing; ticks that are not seeing stay silent after the first.
        /// </summary>
        private static void NoteGun(CeilingTurret ct, Body target, bool seeing, float timeSaw, bool fired)
        {
            int key = ct.GetInstanceID();
            StaleIds.Prune<CeilingTurret, GunNote>(_notes, ref _notesPruneAt);
            GunNote last;
            bool had = _notes.TryGetValue(key, out last);
            bool turned = had && last.Seeing != seeing;
            if (had && last.Intro && !fired && !turned && !(seeing && Time.time >= last.Next))
                return;
            last.Seeing = seeing;
            last.Intro = true;
            last.Next = Time.time + 0.5f;
            _notes[key] = last;

            string who = "none", ground = "-", conscious = "-", dir = "-", vel = "-";
            if (target != null)
            {
                who = target.name;
                // Uses the networked body's name when it has a non-empty one, otherwise the object
                // name.
                if (target.TryGetNetBody(out var nb) && nb != null && nb.bodyName != null && nb.bodyName.Length > 0)
                    who = nb.bodyName;
                ground = target.grounded ? "1" : "0";
                conscious = target.conscious ? "1" : "0";
                Vector2 md = target.moveDir;
                dir = md.x.ToString("0.00") + "," + md.y.ToString("0.00");
                // Logs -1 when the body has no rigidbody.
                float v = target.rb != null ? target.rb.velocity.magnitude : -1f;
                vel = v.ToString("0.0");
            }

            string what = fired ? "FIRE" : turned ? "see" : "tick";
            log.l("[turret] " + what + " " + ct.name + " always=" + (ct.alwaysSee ? "1" : "0") +
                  " see=" + (seeing ? "1" : "0") + " saw=" + timeSaw.ToString("0.00") +
                  " who=" + who + " gnd=" + ground + " con=" + conscious + " md=" + dir + " vel=" + vel);
        }

        /// <summary>
        /// Grounded with no steering input is still, and anything else is judged by how much
        /// ground it covered between samples.
        /// </summary>
        private static bool MovingFast(Body body)
        {
            if (body == null)
                return false;

            int key = body.GetInstanceID();
            StaleIds.Prune<Body, MoveSample>(_moveSample, ref _movePruneAt);
            var pos = (Vector2)body.transform.position;
            float now = Time.time;

            // A grounded body whose moveDir is shorter than 0.2 (squared length 0.04) counts as
            // still, and its sample is refreshed so later motion is measured from this point.
            if (body.grounded && body.moveDir.sqrMagnitude < 0.04f)
            {
                _moveSample[key] = new MoveSample { Pos = pos, Time = now, Fast = false };
                return false;
            }

            // The first call for a body only stores a sample, so the body cannot count as fast on
            // that call.
            if (!_moveSample.TryGetValue(key, out MoveSample last))
            {
                _moveSample[key] = new MoveSample { Pos = pos, Time = now, Fast = false };
                return false;
            }

            float dt = now - last.Time;
            // Within 0.25 s of the last sample the previous verdict is reused and the sample is
            // kept, so each measurement covers at least 0.25 s.
            if (dt < 0.25f)
                return last.Fast;

            // Fast means more than 15 units per second on average; for example, 5 units in 0.3 s
            // is 16.7 per second and counts as fast, while 4 units is 13.3 per second and does
            // not.
            bool fast = (pos - last.Pos).magnitude > 15f * dt;
            _moveSample[key] = new MoveSample { Pos = pos, Time = now, Fast = fast };
            return fast;
        }
    }
}
