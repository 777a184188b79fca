/*
 * Lets a grounded player holding the carry key cushion another player who falls onto them. The
 * faller keeps part of its downward speed, and the catcher is knocked down and may take torso
 * damage. Tick runs on each peer for the local body only. ArmSelf keeps the server's armedUntil
 * times fresh with fall_arm commands, and the server rebroadcasts them so every peer knows who is
 * bracing. The faller's peer detects a catch in TryBreak and reports it with fall_hit. The server
 * checks it against its own armed state and distance, applies it to its copy of the catcher, and
 * forwards it to the catcher's client.
 */
using LiteNetLib;
using LiteNetLib.Utils;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Together
{
    internal static class FallCatch
    {
        /// <summary>
        /// Seconds between fall_arm 1 resends while the key is held. Against ArmLifetime of 0.45, a
        /// single lost resend does not let the entry lapse, because the next one follows 0.4 s
        /// after the last received one.
        /// </summary>
        private const float ArmRefresh = 0.2f;
        private const float ArmLifetime = 0.45f;
        /// <summary>
        /// Largest distance the server accepts between the faller's and the catcher's positions
        /// when a fall_hit arrives.
        /// </summary>
        private const float HitReach = 4f;
        /// <summary>
        /// Upper bound on any slam or impact speed; the server also rejects reported hits above it.
        /// </summary>
        private const float MaxForce = 250f;

        // Share of the fall speed each body type keeps or takes, keyed [catcher * 3 + faller].
        private static readonly float[] FallerKeep = { 0.5f, 0.35f, 0.5f, 0.6f, 0.5f, 0.65f, 0.35f, 0.25f, 0.5f };
        /// <summary>
        /// Worked index through Share: a type 0 faller on a type 2 catcher gives 2 * 3 + 0 = 6, so
        /// the faller keeps 0.35 of its speed and the catcher takes 0.35.
        /// </summary>
        private static readonly float[] CatcherTake = { 0.5f, 0.35f, 0.75f, 0.75f, 0.5f, 1.0f, 0.35f, 0.25f, 0.5f };

        // Who is currently carry-bracing, until when.
        // Refreshed by a short client command so a lost packet cannot pin it on.
        private static readonly Dictionary<ushort, float> armedUntil = new Dictionary<ushort, float>();

        // Who already rides each body because he was caught mid-air.
        private static readonly HashSet<ushort> latched = new HashSet<ushort>();

        // Who already slammed this catcher by landing on him, until he stops overlapping.
        private static readonly HashSet<ushort> slammed = new HashSet<ushort>();

        /// <summary>
        /// Scratch list for DropSlam and DropLatch, since a HashSet cannot be changed while it is
        /// enumerated; each clears the list before use.
        /// </summary>
        private static readonly List<ushort> drop = new List<ushort>();

        /// <summary>
        /// nextArmSend is the earliest time for the next fall_arm 1 resend; armSent records whether
        /// the last state sent was on, so a release sends a single off.
        /// </summary>
        private static float nextArmSend;
        /// <summary>
        /// Earliest time HitLocal will apply another forwarded impact.
        /// </summary>
        private static float nextLocalHit;
        private static bool armSent;

        [CTPostInit]
        private static void Init()
        {
            // Any second argument other than 1 counts as release. The entry is keyed by the
            // sender's own player id, so a client can only arm itself.
            ServerMain.ServerCustomCommandsDict["fall_arm"] = (ScavPlayer plr, string cmd, string[] args) =>
            {
                if (plr == null || args == null || args.Length < 2) return;
                bool armed = args[1] == "1";
                NoteArmed(plr.playerId.id, armed);
                BroadcastArm(plr.playerId.id, armed);
            };

            // A faller's report that it landed on the given catcher with the given force;
            // AcceptHit does the checking.
            ServerMain.ServerCustomCommandsDict["fall_hit"] = (ScavPlayer plr, string cmd, string[] args) =>
            {
                if (plr == null || args == null || args.Length < 3) return;
                if (!ushort.TryParse(args[1], out ushort catcher)) return;
                if (!float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float force)) return;
                AcceptHit(plr, catcher, force);
            };

            // Rebroadcast from the server, read as a ushort player id and then a byte state, in
            // the order BroadcastArm writes them.
            ClientMain.ClientCustomCommandsDict["fall_arm"] = (string cmd, NetDataReader reader) =>
            {
                reader.Get(out ushort id);
                reader.Get(out byte on);
                NoteArmed(id, on == 1);
            };

            // The server sends a checked impact only to the catcher's client.
            ClientMain.ClientCustomCommandsDict["fall_hit"] = (string cmd, NetDataReader reader) =>
            {
                reader.Get(out float force);
                HitLocal(force);
            };

            // Entries in latched and slammed for a departed player are dropped by DropLatch and
            // DropSlam, because the player lookup then fails.
            ScavPlayer.OnPlayerLeft += plr => Forget(plr.playerId.id);
        }

        /// <summary>
        /// Runs once per frame. TryBreak runs before DropLatch, so a catch recorded this frame is
        /// kept while the bodies still overlap. DropSlam follows Brace for the same reason.
        /// </summary>
        public static void Tick()
        {
            if (!Net.IsRunning || !CasualtiesTogetherUtils.Util.IsWorldGenerated()) return;
            if (!NetBody.TryGetLocalNetBody(out NetBody me) || me.body == null || me.plr == null) return;
            if (!me.body.alive) return;

            ArmSelf(me);
            TryBreak(me);
            Brace(me);
            DropLatch(me.body);
            DropSlam(me.body);
        }

        private static void ArmSelf(NetBody me)
        {
            // Bracing needs the key held while on the ground and not on a climbable. Leaving the
            // ground with the key still down counts as a release.
            bool on = me.body.grounded && me.body.currentClimbable == null
                && Input.GetKey(KeyBinds.GetBind("casualtiestogether_carry"));

            if (on)
            {
                // The first press sends at once because armSent is still false; after that,
                // resends come every ArmRefresh seconds.
                if (Time.time < nextArmSend && armSent) return;
                nextArmSend = Time.time + ArmRefresh;
                armSent = true;
                // The host records and broadcasts its own state directly instead of sending a
                // command to itself.
                if (Net.IsServer)
                {
                    NoteArmed(me.plr.playerId.id, true);
                    BroadcastArm(me.plr.playerId.id, true);
                    return;
                }
                SendCommand("fall_arm 1");
                return;
            }

            // A release sends off only once, and resetting nextArmSend makes the next press send
            // immediately.
            if (!armSent) return;
            armSent = false;
            nextArmSend = 0f;
            if (Net.IsServer)
            {
                NoteArmed(me.plr.playerId.id, false);
                BroadcastArm(me.plr.playerId.id, false);
                return;
            }
            SendCommand("fall_arm 0");
        }

        private static void TryBreak(NetBody me)
        {
            Body body = me.body;

            // Only a body in the air is falling.
            if (body.grounded || body.currentClimbable != null) return;

            float fall = Vertical(body);

            // A fall counts only when the downward speed exceeds jumpSpeed, or 26 when jumpSpeed
            // is below 1. Example: with jumpSpeed 10, a vertical speed of -15 continues and -8
            // returns.
            float terminal = body.jumpSpeed;
            if (terminal < 1f) terminal = 26f;
            if (fall >= -terminal) return;

            bool hit = false;
            ushort catcher = 0;
            float keep = 0.5f;
            float took = 0f;

            // The first armed, alive, overlapping player not already latched becomes the catcher.
            // An entry past its armedUntil time is ignored even if its off command never arrived.
            foreach (NetBody other in NetBody.all_instances)
            {
                if (other == null || other == me || !other.IsPlayer) continue;
                if (other.body == null || other.plr == null) continue;
                if (!other.body.alive) continue;

                ushort id = other.plr.playerId.id;
                if (!armedUntil.TryGetValue(id, out float until) || Time.time > until) continue;
                if (latched.Contains(id)) continue;
                if (!Overlaps(body, other.body)) continue;

                hit = true;
                catcher = id;
                Share(body.charType, other.body.charType, out keep, out float catcherTake);
                // Example: falling at -40 onto a catcher whose take share is 0.5 gives took = 20.
                took = Mathf.Abs(fall) * catcherTake;
                break;
            }

            if (!hit) return;

            // Latching keeps the same catcher from being hit again on later frames while the
            // faller still overlaps him.
            latched.Add(catcher);

            // If the catcher has no player record, the faller is still slowed, but nothing is
            // slammed or reported.
            if (!ScavPlayer.TryGetPlayerFromClientId((knetid)catcher, out ScavPlayer catcherPlr) || catcherPlr.body == null)
            {
                ScaleVertical(body, keep);
                return;
            }

            // Slam here changes only the catcher's velocity; damage comes through SendHit.
            // Continuing the example, the catcher's vertical speed is set to -20, and the faller's
            // -40 becomes -20 with keep 0.5.
            Slam(catcherPlr.body, Mathf.Min(took, MaxForce));
            ScaleVertical(body, keep);

            // A hit is reported only when took exceeds the catcher's jumpSpeed and the bodies
            // overlap without any pair of colliders that collide.
            if (took > catcherPlr.body.jumpSpeed && !SolidContact(body, catcherPlr.body))
            {
                SendHit(catcher, took);
            }
        }

        /// <summary>
        /// Handles a landing from the catcher's side. While grounded with the key held, the local
        /// player slams itself when a falling player overlaps it, using Share with the other body
        /// as the faller. It does not check armedUntil.
        /// </summary>
        private static void Brace(NetBody me)
        {
            Body body = me.body;
            if (!body.grounded || body.currentClimbable != null) return;
            if (!Input.GetKey(KeyBinds.GetBind("casualtiestogether_carry"))) return;

            foreach (NetBody other in NetBody.all_instances)
            {
                if (other == null || other == me || !other.IsPlayer) continue;
                if (other.body == null || other.plr == null) continue;
                if (!other.body.alive || other.body.grounded || other.body.currentClimbable != null) continue;

                ushort id = other.plr.playerId.id;
                if (slammed.Contains(id)) continue;
                if (!Overlaps(body, other.body)) continue;

                float fall = Vertical(other.body);
                float terminal = other.body.jumpSpeed;
                if (terminal < 1f) terminal = 26f;
                if (fall >= -terminal) continue;

                Share(other.body.charType, body.charType, out float keep, out float take);

                float force = Mathf.Abs(fall) * take;
                Slam(body, Mathf.Min(force, MaxForce));
                // slammed stops this faller from slamming the catcher again every frame; at most
                // one faller is handled per tick.
                slammed.Add(id);
                return;
            }
        }

        private static void DropSlam(Body body)
        {
            // A faller is dropped once it lands, leaves or stops overlapping, so a later landing
            // by the same player counts again.
            if (slammed.Count == 0) return;

            drop.Clear();
            foreach (ushort id in slammed)
            {
                if (!ScavPlayer.TryGetPlayerFromClientId((knetid)id, out ScavPlayer plr)
                    || plr.body == null || plr.body.grounded || !Overlaps(body, plr.body))
                {
                    drop.Add(id);
                }
            }

            for (int i = 0; i < drop.Count; i++) slammed.Remove(drop[i]);
        }

        private static void DropLatch(Body body)
        {
            if (latched.Count == 0) return;

            drop.Clear();
            foreach (ushort id in latched)
            {
                // All latches clear once the local body lands; otherwise each one stays only while
                // its catcher exists and still overlaps.
                if (body.grounded || !ScavPlayer.TryGetPlayerFromClientId((knetid)id, out ScavPlayer plr) || plr.body == null)
                {
                    drop.Add(id);
                    continue;
                }
                if (!Overlaps(body, plr.body)) drop.Add(id);
            }

            for (int i = 0; i < drop.Count; i++) latched.Remove(drop[i]);
        }

        private static void AcceptHit(ScavPlayer faller, ushort catcherId, float force)
        {
            // Runs on the host only. The force must be finite and within (0, MaxForce], and a
            // player cannot report a hit on himself.
            if (!Net.IsServer || faller.body == null) return;
            if (!CasualtiesTogetherUtils.Util.IsFinite(force) || force <= 0f || force > MaxForce) return;
            if (faller.playerId.id == catcherId) return;

            // The catcher must have been armed recently. The extra ArmRefresh of slack accepts a
            // hit that arrives up to 0.2 s after the entry lapses.
            if (!armedUntil.TryGetValue(catcherId, out float until) || Time.time > until + ArmRefresh) return;

            if (!ScavPlayer.TryGetPlayerFromClientId((knetid)catcherId, out ScavPlayer catcherPlr) || catcherPlr.body == null) return;
            if (Vector2.Distance(faller.body.transform.position, catcherPlr.body.transform.position) > HitReach) return;

            // The impact goes to the host's copy of the catcher, and its health is queued for
            // sending. The catcher's own client gets fall_hit unless the catcher is the host.
            ApplyCatchImpact(catcherPlr.body, force);
            if (catcherPlr.netBody != null) MedicalSync.Server_QueueSendCharacterHealth(catcherPlr.netBody, true);

            if (catcherPlr.IsLocal) return;

            NetDataWriter writer = Multiplayer.CreateNamedWriter("CustomCommand");
            writer.Put("fall_hit");
            writer.Put(force);
            Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, writer, catcherPlr.playerId);
        }

        /// <summary>
        /// Impacts forwarded less than 0.4 s apart are ignored; the timer advances only when one is
        /// applied.
        /// </summary>
        private static void HitLocal(float force)
        {
            if (Time.time < nextLocalHit) return;
            if (!CasualtiesTogetherUtils.Util.TryGetLocalBody(out Body body) || body == null || !body.alive) return;
            if (!CasualtiesTogetherUtils.Util.IsFinite(force)) return;

            nextLocalHit = Time.time + 0.4f;
            ApplyCatchImpact(body, force);
        }

        /// <summary>
        /// A zero, negative or non-finite force does nothing. After capping at MaxForce, any force
        /// above the body's jumpSpeed also goes to the DownTorso limb as a downward impact.
        /// </summary>
        private static void ApplyCatchImpact(Body body, float force)
        {
            if (body == null || !body.alive || !CasualtiesTogetherUtils.Util.IsFinite(force) || force <= 0f) return;
            force = Mathf.Min(force, MaxForce);

            Slam(body, force);

            if (force <= body.jumpSpeed) return;

            Limb torso = body.LimbByName("DownTorso");
            if (torso == null) return;

            Limb_ImpactDamage_MultiplayerPatch.Force(torso, force, Vector2.down);
        }

        /// <summary>
        /// Replaces the downward speed with force on the recorded velocity and the rigidbody. A
        /// standing body is ragdolled and its limbs are left alone; a body already down has every
        /// limb rigidbody pushed down instead.
        /// </summary>
        private static void Slam(Body body, float force)
        {
            Vector2 v = body.lastTimeStepVelocity;
            v.y = -force;
            body.lastTimeStepVelocity = v;

            if (body.rb != null)
            {
                Vector2 rbv = body.rb.velocity;
                rbv.y = -force;
                body.rb.velocity = rbv;
            }

            if (body.standing)
            {
                body.Ragdoll();
                return;
            }

            if (body.limbs == null) return;
            for (int i = 0; i < body.limbs.Length; i++)
            {
                Limb limb = body.limbs[i];
                if (limb == null || limb.rb == null) continue;
                Vector2 lv = limb.rb.velocity;
                lv.y = -force;
                limb.rb.velocity = lv;
            }
        }

        /// <summary>
        /// Types outside 0..2 are clamped, so any charType maps into the nine-entry tables.
        /// </summary>
        private static void Share(int fallerType, int catcherType, out float keep, out float take)
        {
            int f = Mathf.Clamp(fallerType, 0, 2);
            int c = Mathf.Clamp(catcherType, 0, 2);
            int i = c * 3 + f;
            keep = FallerKeep[i];
            take = CatcherTake[i];
        }

        /// <summary>
        /// On the host the faller is the host's own player, so AcceptHit runs directly. A client
        /// sends the force in "R" format with the invariant culture, so the server's invariant
        /// parse reads the same value.
        /// </summary>
        private static void SendHit(ushort catcherId, float force)
        {
            if (Net.IsServer)
            {
                if (!NetBody.TryGetLocalNetBody(out NetBody me) || me.plr == null) return;
                AcceptHit(me.plr, catcherId, force);
                return;
            }
            SendCommand("fall_hit " + catcherId.ToString(CultureInfo.InvariantCulture) + " " + force.ToString("R", CultureInfo.InvariantCulture));
        }

        private static void SendCommand(string command)
        {
            NetDataWriter writer = Multiplayer.CreateNamedWriter("CustomCommand");
            writer.Put(command);
            Net.Client_Send(DeliveryMethod.ReliableOrdered, writer);
        }

        /// <summary>
        /// Goes to clients other than the host, which has already noted the change.
        /// </summary>
        private static void BroadcastArm(ushort id, bool on)
        {
            if (!Net.IsServer) return;

            NetDataWriter writer = Multiplayer.CreateNamedWriter("CustomCommand");
            writer.Put("fall_arm");
            writer.Put(id);
            writer.Put(on ? (byte)1 : (byte)0);
            Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, writer, ServerMain.AllClientIdsExceptHost);
        }

        // A player has gone, so stop expecting a graceful "off".
        internal static void Forget(ushort player)
        {
            armedUntil.Remove(player);
        }

        /// <summary>
        /// Arming stamps ArmLifetime from now, so the entry lapses on its own unless it is
        /// refreshed.
        /// </summary>
        private static void NoteArmed(ushort id, bool on)
        {
            if (on) armedUntil[id] = Time.time + ArmLifetime;
            else armedUntil.Remove(id);
        }

        /// <summary>
        /// Uses the rigidbody's velocity when there is one, else the body's recorded last-step
        /// velocity.
        /// </summary>
        private static float Vertical(Body body)
        {
            if (body.rb != null) return body.rb.velocity.y;
            return body.lastTimeStepVelocity.y;
        }

        /// <summary>
        /// Unlike Slam, this scales rather than replaces. It covers the rigidbody, the recorded
        /// velocity and every limb, so the whole ragdoll slows together.
        /// </summary>
        private static void ScaleVertical(Body body, float keep)
        {
            if (body.rb != null)
            {
                Vector2 rbv = body.rb.velocity;
                rbv.y *= keep;
                body.rb.velocity = rbv;
            }

            Vector2 v = body.lastTimeStepVelocity;
            v.y *= keep;
            body.lastTimeStepVelocity = v;

            if (body.limbs == null) return;
            for (int i = 0; i < body.limbs.Length; i++)
            {
                Limb limb = body.limbs[i];
                if (limb == null || limb.rb == null) continue;
                Vector2 lv = limb.rb.velocity;
                lv.y *= keep;
                limb.rb.velocity = lv;
            }
        }

        private static bool Overlaps(Body a, Body b)
        {
            return Touching(a, b, out _);
        }

        private static bool SolidContact(Body a, Body b)
        {
            return Touching(a, b, out bool solid) && solid;
        }

        /// <summary>
        /// Tests every enabled, non-trigger collider of a against each one of b. Any overlap makes
        /// the result true. solid is set, and the search stops, at the first overlapping pair that
        /// Physics2D does not ignore, so Overlaps also counts pairs set to ignore each other.
        /// </summary>
        private static bool Touching(Body a, Body b, out bool solid)
        {
            solid = false;
            Collider2D[] ca = a.GetComponentsInChildren<Collider2D>();
            Collider2D[] cb = b.GetComponentsInChildren<Collider2D>();

            bool any = false;
            for (int i = 0; i < ca.Length; i++)
            {
                Collider2D x = ca[i];
                if (x == null || !x.enabled || x.isTrigger) continue;
                for (int j = 0; j < cb.Length; j++)
                {
                    Collider2D y = cb[j];
                    if (y == null || !y.enabled || y.isTrigger) continue;
                    if (!Physics2D.Distance(x, y).isOverlapped) continue;
                    any = true;
                    if (Physics2D.GetIgnoreCollision(x, y)) continue;
                    solid = true;
                    return true;
                }
            }
            return any;
        }
    }
}
