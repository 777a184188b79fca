/*
 * Makes the host the only simulator of guards and mirrors their state to clients. On the host, the
 * vanilla Update runs and the postfix hands the guard to GuardHost.AfterSim. That publishes a
 * guard_pose custom command carrying position, facing scale, arm and head angles, laser length,
 * walk frame, flag bits and a target player id. On clients, the Update prefix skips the vanilla
 * simulation. The handler registered in Init stores each received pose in a GuardPose component
 * and applies it, and Hold re-applies that stored pose every frame. GuardHost keeps the last host
 * sample per guard, which it uses to detect shots, melee starts and deaths, and to throttle the
 * periodic pose.
 */
using CasualtiesTogetherUtils;
using HarmonyLib;
using LiteNetLib;
using System.Collections.Generic;
using Unity.VisualScripting;
using UnityEngine;

namespace Together
{
    // The host's guard runs the whole simulation and publishes its pose and effect edges;
    // clients don't simulate their copies but hold them on the replicated pose.
    [HarmonyPatch]
    internal static class GuardScript_Update_Host_MultiplayerPatch
    {
        [HarmonyPatch(typeof(GuardScript), "Update")]
        [HarmonyPrefix]
        static bool Prefix(GuardScript __instance)
        {
            if (!Net.IsRunning) {
                return true;
            }
            // Clients hold the replicated pose; the host never gets here.
            if (!Net.IsServer) {
                // Hold does nothing until the first pose for this guard has arrived, so until then
                // the client copy is left untouched.
                GuardHost.Hold(__instance);
                return false;
            }
            return true;
        }

        // Host-only: simulate, then announce the settled pose and the named effects.
        [HarmonyPatch(typeof(GuardScript), "Update")]
        [HarmonyPostfix]
        static void Postfix(GuardScript __instance)
        {
            if (!Net.IsRunning || !Net.IsServer || __instance == null) {
                return;
            }
            // This runs after the host's vanilla Update, so the published pose reflects this
            // frame's simulation.
            GuardHost.AfterSim(__instance);
        }
    }

    // Latest replicated pose for one guard, re-applied every frame on the client copy.
    internal sealed class GuardPose : MonoBehaviour
    {
        /// <summary>
        /// Has stays false until Apply stores the first received pose, and Hold ignores the guard
        /// while it is false.
        /// </summary>
        public bool Has;
        public Vector2 Pos;
        public float Scale;
        public float Arm;
        public float Head;
        public float Laser;
        public byte Walk;    // 255 = stay, else bodyMoveSprites index
        public byte Flags;   // GuardHost flag bits
        public ushort Target; // melee target player id (0 = none)
        /// <summary>
        /// Died is latched on the first Dead pose, so the fall animation and the collider and laser
        /// shutdown run a single time.
        /// </summary>
        public bool Died;
        public float SwingUntil; // play the swing a single time per melee volley
        public float ShotUntil;  // throttle the played-once fire BOOM to the pose cadence
    }

    internal static class GuardHost
    {
        /// <summary>
        /// These bit flags are OR'd into one byte per pose; for example, a shot while stunned sends
        /// 1 | 8 = 9.
        /// </summary>
        const byte Fired = 1;
        const byte Melee = 2;
        const byte Dead = 4;
        const byte Stunned = 8;

        /// <summary>
        /// Holds the last host-side sample per guard, keyed by GetInstanceID. Publish compares
        /// against it to find edges and to throttle.
        /// </summary>
        static readonly Dictionary<int, Sent> Last = new();
        static int _lastPruneAt = 8;

        /// <summary>
        /// Next is the earliest Time.time at which a periodic resend is allowed.
        /// </summary>
        struct Sent { public int Ammo; public bool Melee; public bool Dead; public float Next; }

        [CTPostInit]
        static void Init()
        {
            // The reads must follow Publish's write order after the command name: sync id,
            // position, scale, arm, head, laser, walk, flags, target.
            ClientMain.ClientCustomCommandsDict["guard_pose"] = (_, reader) =>
            {
                reader.Get(out ushort id);
                reader.Get(out Vector2 pos);
                reader.Get(out float scale);
                reader.Get(out float arm);
                reader.Get(out float head);
                reader.Get(out float laserScale);
                reader.Get(out byte walk);
                reader.Get(out byte flags);
                reader.Get(out ushort target);
                Apply(id, pos, scale, arm, head, laserScale, walk, flags, target);
            };
        }

        // Nearest living player to the guard.
        public static Body Nearest(GuardScript guard)
        {
            if (guard == null) {
                return null;
            }
            Body result = null;
            // Squared distances avoid a square root, and on a tie the earlier player is kept. When
            // no living body is found the result is null, which lets the body getter patch fall
            // back to the vanilla getter.
            float best = float.MaxValue;
            var gp = (Vector2)guard.transform.position;
            foreach (var p in ScavPlayer.AllLivingPlayers) {
                if (p == null || p.body == null || !p.body.alive) {
                    continue;
                }
                float d = ((Vector2)p.body.transform.position - gp).sqrMagnitude;
                if (d < best) {
                    best = d;
                    result = p.body;
                }
            }
            return result;
        }

        // Host: during a melee, queue the nearest player's health, then publish the pose.
        public static void AfterSim(GuardScript guard)
        {
            // While a melee runs, the nearest player's health is queued for sending on every host
            // frame.
            if (guard.doingMelee) {
                var nearest = Nearest(guard);
                if (nearest != null && nearest.TryGetNetBody(out var netBody)) {
                    MedicalSync.Server_QueueSendCharacterHealth(netBody, true);
                }
            }
            Publish(guard);
        }

        // Client: hold the replicated pose every frame (the local sim would fight the remote one).
        public static void Hold(GuardScript guard)
        {
            if (guard == null || !guard.TryGetComponent<GuardPose>(out var pose) || !pose.Has) {
                return;
            }
            ApplyPose(guard, pose);
        }

        static void Publish(GuardScript guard)
        {
            // With no remote clients there is nothing to publish, and the edge bookkeeping is
            // skipped for this frame.
            var clients = ServerMain.AllClientIdsExceptHost;
            if (clients == null || clients.Count == 0) {
                return;
            }
            // The guard is looked up in the registry and registered if it is absent. Its syncId is
            // the id that clients resolve in Apply.
            if (!NetObjectRegistry.TryGetSyncInfo(guard.gameObject, out var info) &&
                !NetObjectRegistry.TryGetSyncInfoOrRegister(guard.gameObject, out info) || info == null) {
                return;
            }
            int id = guard.GetInstanceID();
            StaleIds.Prune<GuardScript, Sent>(Last, ref _lastPruneAt);

            // Effect edges (ammo drop = a shot; melee/dead rising edge) go out on the reliable channel so a
            // throttled or coalesced poll can't lose one; the periodic pose rides the unreliable channel.
            int ammo = Traverse.Create(guard).Field("ammo").GetValue<int>();
            bool melee = guard.doingMelee;
            bool dead = false;
            if (guard.TryGetComponent<BuildingEntity>(out var bld)) {
                dead = BuildingEntityGetters.GetHealth(bld) <= 0f;
            }
            // For example, if the previous ammo was 6 and it is now 5, that is a shot. A guard
            // seen for the first time always sends, but never reports a shot, because fired needs
            // a previous sample.
            bool had = Last.TryGetValue(id, out var prev);
            bool fired = had && ammo < prev.Ammo;
            bool meleeRising = melee && (!had || !prev.Melee);
            bool diedRising = dead && (!had || !prev.Dead);
            // Without an edge, a pose goes out at most once per 0.05 s. Next only moves forward
            // when something is sent, so a skipped frame keeps the old deadline.
            bool send = fired || meleeRising || diedRising || !had || Time.time >= prev.Next;
            Last[id] = new Sent { Ammo = ammo, Melee = melee, Dead = dead, Next = send ? Time.time + 0.05f : prev.Next };
            if (!send) {
                return;
            }

            byte flags = 0;
            if (fired) flags |= Fired;
            if (meleeRising) flags |= Melee;
            // Dead is sent as a level on every pose, while Fired and Melee are set only on the
            // frame of their edge.
            if (dead) flags |= Dead;
            // Stun is read from the arm sprite being the stun sprite.
            if (guard.armSprite != null && guard.armSprite.sprite == guard.armsStun) flags |= Stunned;

            // The target is the nearest player's id, or 0 when there is no such player or it has
            // no net body. Clients compare it with their own id to decide whether a melee ragdolls
            // them.
            ushort target = 0;
            var t = Nearest(guard);
            if (t != null && t.TryGetNetBody(out var tn) && tn.plr != null) {
                target = tn.plr.playerId.id;
            }
            float laserScale = guard.laserLine != null ? guard.laserLine.transform.localScale.y : 0f;

            var w = Multiplayer.CreateNamedWriter("CustomCommand");
            w.Put("guard_pose");
            w.Put((ushort)info.syncId);
            w.Put((Vector2)guard.transform.position);
            w.Put(guard.transform.localScale.x);
            w.Put(guard.arms != null ? guard.arms.eulerAngles.z : 0f);
            w.Put(guard.head != null ? guard.head.eulerAngles.z : 0f);
            w.Put(laserScale);
            w.Put(WalkFrame(guard));
            w.Put(flags);
            w.Put(target);
            // Edges go on the reliable channel so a lost packet cannot drop a shot, a swing or a
            // death, while plain pose updates go unreliable.
            DeliveryMethod method = (fired || meleeRising || diedRising) ? DeliveryMethod.ReliableUnordered : DeliveryMethod.Unreliable;
            Net.Server_SendToClients(method, w, clients);
        }

        // Which bodyMoveSprites entry is showing, or 255 when standing.
        static byte WalkFrame(GuardScript guard)
        {
            // Sprites are matched by reference. 255 means either standing or no matching frame,
            // which fits the Walk convention in GuardPose.
            if (guard.myBody == null || guard.bodyMoveSprites == null) {
                return 255;
            }
            for (int i = 0; i < guard.bodyMoveSprites.Length; i++) {
                if (guard.myBody.sprite == guard.bodyMoveSprites[i]) {
                    return (byte)i;
                }
            }
            return 255;
        }

        static void Apply(ushort id, Vector2 pos, float scale, float arm, float head, float laser, byte walk,
                          byte flags, ushort target)
        {
            // Poses for unknown sync ids, or for objects without a GuardScript, are dropped.
            if (!NetObjectRegistry.TryGetSyncInfo((knetid)id, out var info) || info.go == null) {
                return;
            }
            if (!info.go.TryGetComponent<GuardScript>(out var guard)) {
                return;
            }
            // The pose is stored for Hold and also applied at once, so the update shows on the
            // frame it arrives.
            var pose = guard.GetOrAddComponent<GuardPose>();
            pose.Has = true;
            pose.Pos = pos;
            pose.Scale = scale;
            pose.Arm = arm;
            pose.Head = head;
            pose.Laser = laser;
            pose.Walk = walk;
            pose.Flags = flags;
            pose.Target = target;
            ApplyPose(guard, pose);
        }

        static void ApplyPose(GuardScript guard, GuardPose pose)
        {
            guard.transform.position = pose.Pos;
            // A near-zero scale is replaced by 1 so the guard cannot collapse to nothing, and y
            // and z are forced to 1.
            guard.transform.localScale = new Vector3(Mathf.Abs(pose.Scale) < 0.01f ? 1f : pose.Scale, 1f, 1f);
            Animator anim = null;
            if (guard.transform.childCount > 0) {
                anim = guard.transform.GetChild(0).GetComponent<Animator>();
            }

            // Once the guard is dead, every later call returns here and leaves it in its fallen
            // state.
            if ((pose.Flags & Dead) != 0) {
                if (!pose.Died) {
                    pose.Died = true;
                    if (anim) { anim.enabled = true; anim.Play("GuardFall"); }
                    var col = guard.GetComponent<Collider2D>();
                    if (col) col.enabled = false;
                    if (guard.laserLine) guard.laserLine.enabled = false;
                    if (guard.laserDot) guard.laserDot.enabled = false;
                }
                return;
            }

            // Effects — edge-detected, run once per host event.
            if ((pose.Flags & Fired) != 0 && Time.time >= pose.ShotUntil && guard.barrel != null) {
                pose.ShotUntil = Time.time + 0.12f;
                Sound.Play("pistolshot", pose.Pos, false, true, null, 1f, 1f, false, false);
                // The client-side shot is fired with body damage suppressed. The finally block
                // clears that switch even if Shoot throws.
                TurretScript_Shoot_MultiplayerPatch.SuppressBodyDamage = true;
                try {
                    // The shot direction mirrors with the facing sign, and a zero scale is treated
                    // as positive.
                    TurretScript.Shoot(new FireInfo {
                        pos = guard.barrel.position,
                        dir = guard.barrel.right * Mathf.Sign(pose.Scale == 0f ? 1f : pose.Scale),
                        doTinnitus = false,
                        ignoreBody = false,
                        structureDamage = 90f,
                        animalDamage = 90f,
                        playerDamageMultiplier = 0.35f,
                        ignoreTrans = guard.transform
                    });
                } finally {
                    TurretScript_Shoot_MultiplayerPatch.SuppressBodyDamage = false;
                }
            }

            // Melee swing — one animation play, plus a ragdoll of the local player's body when it is the target.
            if ((pose.Flags & Melee) != 0 && Time.time >= pose.SwingUntil) {
                // SwingUntil opens a 0.95 s window in which the swing plays once. The local player
                // ragdolls only when its player id equals the pose's target id.
                pose.SwingUntil = Time.time + 0.95f;
                if (anim) { anim.enabled = true; anim.Play("GuardSwing", -1, 0f); }
                if (NetBody.TryGetLocalNetBody(out var me) && me.plr != null && me.body != null
                    && me.plr.playerId.id == pose.Target) {
                    me.body.Ragdoll();
                }
            }

            // Hold the swing until it ends.
            if (Time.time < pose.SwingUntil) {
                // Returning here keeps the rotations and sprites below from overwriting the swing
                // animation while it plays.
                return;
            }

            if (guard.arms != null) guard.arms.rotation = Quaternion.Euler(0f, 0f, pose.Arm);
            if (guard.head != null) guard.head.rotation = Quaternion.Euler(0f, 0f, pose.Head);
            if (guard.laserLine != null) {
                guard.laserLine.transform.localScale = new Vector3(1f, pose.Laser, 1f);
                guard.laserLine.enabled = true;
            }
            if (guard.laserDot != null && guard.laserLine != null) {
                // The dot is placed at the laser line's local position, moved along x by the laser
                // length.
                guard.laserDot.transform.localPosition = (Vector2)guard.laserLine.transform.localPosition + Vector2.right * pose.Laser;
                guard.laserDot.enabled = true;
            }
            if (guard.myBody != null) {
                // A Walk index past the end of the sprite array leaves the body sprite unchanged.
                if (pose.Walk == 255) {
                    if (guard.bodyStaySprite != null) guard.myBody.sprite = guard.bodyStaySprite;
                } else if (guard.bodyMoveSprites != null && pose.Walk < guard.bodyMoveSprites.Length) {
                    guard.myBody.sprite = guard.bodyMoveSprites[pose.Walk];
                }
            }
            if (guard.armSprite != null) {
                guard.armSprite.sprite = (pose.Flags & Stunned) != 0 ? guard.armsStun : guard.armsNormal;
            }
            // The animator is kept off outside deaths and swings, so it does not override the pose
            // set above.
            if (anim) anim.enabled = false;
        }
    }
}
