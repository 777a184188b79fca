/*
 * Settles damage from traps, mounted guns, turrets, blasts, the crystal enemy, the cryo drone,
 * glass shards and the trader between host and clients. The owner of a hit body applies the damage
 * itself. A client then sends a claim of kind, source sync id and a bitmask of hit limbs to the
 * host. The host checks each claim against the source's state, its distance, a short claim window
 * or a cooldown. It applies the same damage to its copy of the body and publishes that body's
 * health. Trap state changes go back to the other clients as kind, id and cooldown messages. Host
 * blasts are written out in full and kept briefly so that client claims can be matched to them.
 */
using System;
using System.Collections.Generic;
using CasualtiesTogetherUtils;
using HarmonyLib;
using LiteEntitySystem;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Together
{
    // One host API for everything that can hurt a body. A client runs it only when it owns
    // the body that was hit, and the result is broadcast so the host and the victim agree
    // afterwards: traps, guns, blasts and enemies.
    internal static class TrapClaim
    {
        /// <summary>
        /// A short claim period for one source: it stays open until `until`, and `who` holds the
        /// player ids already accepted in it.
        /// </summary>
        private class Window
        {
            /// <summary>
            /// Compared against Time.unscaledTime, so a changed time scale does not stretch the
            /// window.
            /// </summary>
            public float until;
            /// <summary>
            /// Adding an id that is already in the set fails, so each player is accepted at most
            /// once per window.
            /// </summary>
            public HashSet<ushort> who;
        }

        /// <summary>
        /// A blast the host announced, kept open for BoomWindow seconds so client claims naming its
        /// id can be matched.
        /// </summary>
        private class Boom
        {
            public knetid id;
            public float until;
            /// <summary>
            /// Kept so a client claim is damaged with the same numbers the host announced, not with
            /// defaults.
            /// </summary>
            public ExplosionParams param;
            /// <summary>
            /// Players already damaged by this blast, so a second claim from the same player is
            /// refused.
            /// </summary>
            public HashSet<ushort> who;
        }

        /// <summary>
        /// A mine stepped on by a local body, waiting until `until` (in Time.time, not unscaled)
        /// before TickMine sets it off.
        /// </summary>
        private struct ArmedMine
        {
            internal Body body;
            internal float until;
        }

        /// <summary>
        /// The first byte of every claim and state message; the sender and the receiver switch on
        /// the same values. KindTrader is declared further down as 11.
        /// </summary>
        private const byte KindBear = 1;
        private const byte KindSpike = 2;
        private const byte KindCoil = 3;
        private const byte KindJump = 4;
        private const byte KindTurret = 5;
        private const byte KindBoom = 6;
        private const byte KindGun = 7;
        private const byte KindManifest = 8;
        private const byte KindCryo = 9;
        private const byte KindGlass = 10;

        // How close a contact trap still has to be to the reporting body.
        private const float ContactReach = 32f;

        // How long one claim window stays open at most.
        private const float SpikeWindow = 2f;
        /// <summary>
        /// The bear trap's window is shorter than the spike's and blast's two seconds, so only
        /// bodies caught nearly together share one trap.
        /// </summary>
        private const float BearWindow = 0.75f;
        private const float BoomWindow = 2f;
        /// <summary>
        /// Open claim windows, keyed by kind in the high bits and the source id in the low bits
        /// (see TakeWindow).
        /// </summary>
        private static readonly Dictionary<int, Window> windows = new Dictionary<int, Window>();

        // Turret bursts are taken per turret and body, so one owner cannot pile a second
        // burst on the same body within a moment.
        private static readonly Dictionary<int, float> turretNext = new Dictionary<int, float>();

        // One stab per stabber per body per moment. The two hit detectors run in the same
        // frame and otherwise this path would burst for a point-blank stabber.
        private static readonly Dictionary<int, float> stabbed = new Dictionary<int, float>();

        // The id the next host blast is announced under.
        internal static knetid pendingBoom;
        /// <summary>
        /// Recent host blasts in the order announced; lookups walk it from the newest end.
        /// </summary>
        private static readonly List<Boom> booms = new List<Boom>();

        /// <summary>
        /// Set by ArmCoil; FinishCoil acts only for the same coil and clears it, so one arming
        /// yields at most one claim.
        /// </summary>
        private static CoilScript armedCoil;

        /// <summary>
        /// Per-shot state filled by NoteTurret between BeginShot and EndShot: the hit limbs, the
        /// source id, and whether a turret or a mounted gun fired.
        /// </summary>
        private static ushort turretMask;
        private static knetid turretId;
        private static bool turretClaim;
        private static bool gunShot;
        private static knetid gunId;
        /// <summary>
        /// Host only: the host's own body hit by the current shot, published once in EndShot.
        /// </summary>
        private static NetBody turretLocal;

        /// <summary>
        /// Where and when the last blast was applied locally, read by FreshBoom to drop a repeat of
        /// the same blast.
        /// </summary>
        private static Vector2 lastLocalBoom;
        private static float lastLocalBoomTime;

        /// <summary>
        /// Nesting count for HideRemoteBodies and ShowRemoteBodies; colliders are switched only on
        /// the outermost pair.
        /// </summary>
        private static int hideDepth;

        /// <summary>
        /// Ids of shards already spent, checked by GlassBlocked; GlassBlocked drops an entry once
        /// its synced object is gone.
        /// </summary>
        private static readonly HashSet<ushort> glassGone = new HashSet<ushort>();
        /// <summary>
        /// Pairs of shard id and player id already damaged on the host, so one shard cannot hurt
        /// the same player twice.
        /// </summary>
        private static readonly HashSet<int> glassHurt = new HashSet<int>();

        // A mine and the body that stepped on it, waiting out the delay before it blows.
        private static readonly Dictionary<int, ArmedMine> armedMines = new Dictionary<int, ArmedMine>();

        // A puff blows once, however far both sides go chilling anything left in it.
        private static readonly HashSet<int> chilledPuffs = new HashSet<int>();
        /// <summary>
        /// Passed by reference to StaleIds.Prune together with chilledPuffs.
        /// </summary>
        private static int _chilledPruneAt = 8;

        // The Crystal Manifest's own lunge, agreed once per enemy and body, so no one else
        // throws a second, different one.
        private static readonly Dictionary<int, float> manifestClaimed = new Dictionary<int, float>();

        // Who the host last named for a lunge, and until when.
        private static ushort manifestVictim;
        /// <summary>
        /// Set to two seconds after the host names a victim. This is longer than ManifestWindow, so
        /// a named victim is still recognised when its claim arrives late.
        /// </summary>
        private static float manifestUntil;
        private const float ManifestWindow = 1.25f;

        /// <summary>
        /// Per-drone, per-body time until which a further cryo hit on that body is ignored locally.
        /// </summary>
        private static readonly Dictionary<int, float> cryoClaimed = new Dictionary<int, float>();
        private const float CryoWindow = 0.4f;
        /// <summary>
        /// Ray length for the drone. AcceptCryo and AcceptJump also use it as the largest distance
        /// they accept between source and body.
        /// </summary>
        private const float CryoReach = 64f;

        // The Road Trader's one connecting hit, claimed once however many overlapping
        // colliders report it and only from a body the trader is actually stood against.
        private const float TraderWindow = 0.7f;
        private const byte KindTrader = 11;

        /// <summary>
        /// True only while networking runs and the component belongs to a body owned elsewhere.
        /// Offline, or when no body is found, it is false, so the caller keeps its normal
        /// behaviour.
        /// </summary>
        internal static bool SkipRemote(Component hit)
        {
            if (!Net.IsRunning || hit == null) return false;
            Body body;
            if (!Util.TryGetBodyFromObject(hit, out body) || body == null) return false;
            return !Util.IsBodyLocal(body);
        }

        /// <summary>
        /// Resolves the body behind a collider or component and reports whether this machine owns
        /// it. The body is handed back even when it is remote.
        /// </summary>
        internal static bool IsLocal(Component hit, out Body body)
        {
            body = null;
            if (hit == null
                || !Util.TryGetBodyFromObject(hit, out body)
                || body == null) return false;
            return Util.IsBodyLocal(body);
        }

        /// <summary>
        /// Claims go from clients to the host only; on the host this does nothing.
        /// </summary>
        private static void Send(byte kind, knetid id, ushort mask)
        {
            if (!Net.IsClient) return;
            // A claim without a source id is dropped. Glass (kind 10) is exempt because a shard
            // may have no synced object.
            if (id.id == 0 && kind != 10) return;

            var writer = Net.CreateWriter(NetmsgId.SERVER_TrapClaim);

            writer.Put(kind);
            writer.Put((ushort)id);
            writer.Put(mask);
            // The trailing float is always zero; the host reads it into a value it never uses, but
            // it must stay so both ends agree on the layout.
            writer.Put(0f);

            Net.Client_Send(DeliveryMethod.ReliableUnordered, writer);
        }

        /// <summary>
        /// The host tells every other client that a source fired, with the cooldown to apply;
        /// sources without an id are skipped.
        /// </summary>
        private static void Relay(byte kind, knetid id, float cooldown)
        {
            if (!Net.IsServer || id.id == 0) return;

            var writer = Net.CreateWriter(NetmsgId.CLIENT_TrapState);

            writer.Put(kind);
            writer.Put((ushort)id);
            writer.Put(cooldown);

            Net.Server_SendToClients(DeliveryMethod.ReliableUnordered, writer, ServerMain.AllClientIdsExceptHost);
        }

        /// <summary>
        /// Same as Relay, but looks up the component's sync id first; a component that is not
        /// synced is not relayed.
        /// </summary>
        private static void RelayOf(byte kind, Component trap, float cooldown)
        {
            SyncInfo si;
            if (trap == null || !NetObjectRegistry.TryGetSyncInfo(trap, out si)) return;
            Relay(kind, si.syncId, cooldown);
        }

        /// <summary>
        /// Runs for each body hurt by a locally applied hit, just before or around the claim that
        /// tells the host about it.
        /// </summary>
        private static void Ignore(Body body)
        {
            NetBody nb;
            if (body != null && body.TryGetNetBody(out nb))
                nb.SetNetHealthSyncIgnoreTime(0f);
        }

        /// <summary>
        /// Host only: queues the body's full health for sending, so every side ends up with the
        /// host's numbers.
        /// </summary>
        internal static void Publish(NetBody nb)
        {
            if (nb == null || !Net.IsServer) return;
            MedicalSync.Server_QueueSendCharacterHealth(nb, true);
        }

        // --- contact traps, bear and spike -------------------------------------

        private static bool Near(Component trap, Body body)
        {
            if (trap == null || body == null) return false;
            Vector2 a = trap.transform.position;
            Vector2 b = body.transform.position;
            // Contact traps count only within ContactReach (32 units) of the body's root position.
            return KM.DistanceCheck(in a, in b, ContactReach);
        }

        /// <summary>
        /// Admits a player into the claim window of one source and reports whether this is a new
        /// entry. `spent` says the source has already fired on the host; an expired or missing
        /// window is then not reopened, so a stale claim is refused.
        /// </summary>
        private static bool TakeWindow(byte kind, knetid source, knetid player, bool spent, float window)
        {
            // Example: a bear (kind 1) with id 300 gives key 65536 ^ 300 = 65836, so different
            // kinds with the same id do not share a window.
            int key = (kind << 16) ^ source.id;
            float now = Time.unscaledTime;

            Window w;
            if (!windows.TryGetValue(key, out w) || now > w.until)
            {
                // A fresh window is only opened for a source that has not yet fired.
                if (spent) return false;
                w = new Window { until = now + window, who = new HashSet<ushort>() };
                windows[key] = w;
            }

            // Keeps the dictionary bounded; the window just fetched is still used for this call.
            if (windows.Count > 400) windows.Clear();
            // False for a player already in this window, so one player cannot take the same hit
            // twice.
            return w.who.Add(player.id);
        }

        /// <summary>
        /// Starts a window for a source without admitting anyone, so later claims within the period
        /// join it instead of opening their own.
        /// </summary>
        private static void OpenWindow(byte kind, knetid source, bool spent, float window)
        {
            int key = (kind << 16) ^ source.id;
            float now = Time.unscaledTime;

            Window w;
            if (!windows.TryGetValue(key, out w) || now > w.until)
            {
                if (spent) return;
                windows[key] = new Window { until = now + window, who = new HashSet<ushort>() };
            }
        }

        /// <summary>
        /// Records the trap's building as the damage source on the body's network side. A source
        /// without a BuildingEntity on itself or a parent records nothing.
        /// </summary>
        private static void Hurt(Component src, Body body)
        {
            NetBody nb;
            if (src == null || body == null
                || !body.TryGetNetBody(out nb)) return;

            BuildingEntity be = src.GetComponent<BuildingEntity>();
            if (be == null) be = src.GetComponentInParent<BuildingEntity>();

            if (be != null)
                nb.OnDamageEvent(new BodyDamageEvent(be, nb, 1f));
        }

        /// <summary>
        /// One bit per limb index. Indices outside 0 to 15 give 0, which callers treat as "no
        /// limb". Example: index 3 gives 1 &lt;&lt; 3 = 8.
        /// </summary>
        private static ushort Bit(Limb limb)
        {
            int index = Util.GetLimbIndex(limb);
            if (index < 0 || index > 15) return 0;
            return (ushort)(1 << index);
        }

        /// <summary>
        /// Calls fn for each limb whose position in body.limbs has its bit set in mask; positions
        /// past 15 are never reached.
        /// </summary>
        private static void Each(Body body, ushort mask, Action<Limb> fn)
        {
            if (body == null || body.limbs == null) return;

            int index = 0;
            foreach (var limb in body.limbs)
            {
                // The index counts null entries too, so bit positions match array positions.
                if (index > 15) break;
                if (limb != null && (mask & (1 << index)) != 0) fn(limb);
                index++;
            }
        }

        // --- bear ---------------------------------------------------------------

        internal static void AfterLocalBear(BearTrap trap, Limb limb)
        {
            // Called after the bear trap closed on a limb here; only the owner of that body
            // reports it.
            if (trap == null || limb == null) return;
            if (!limb.IsBodyLocal()) return;

            SyncInfo si;
            if (!NetObjectRegistry.TryGetSyncInfo(trap, out si)) return;

            Ignore(limb.body);

            // A client hands the hit to the host and stops. The host already has the trap state
            // and only publishes the body and tells the other clients.
            if (Net.IsClient)
            {
                Send(KindBear, si.syncId, Bit(limb));
                return;
            }

            NetBody nb;
            if (limb.TryGetNetBody(out nb))
            {
                Publish(nb);
                Relay(KindBear, si.syncId, 0f);
            }
        }

        /// <summary>
        /// The host's bear damage for a claim from a client: the same effects the owner applied,
        /// driven by the host's own random rolls.
        /// </summary>
        private static void ApplyBear(BearTrap trap, Limb limb)
        {
            if (trap == null || limb == null) return;

            Hurt(trap, limb.body);

            // Shock is set, pain and adrenaline are added to, so repeated hits push pain beyond
            // 100.
            limb.body.shock = 100f;
            limb.pain += 100f;
            limb.body.adrenaline += 80f;

            // Half of all bear hits break a bone.
            if (Random.Range(0f, 1f) < 0.5f) limb.BreakBone();

            float armor = limb.GetArmorReduction();
            // Damage is divided by armour reduction. Example: a roll of 80 with armour 2 takes 40
            // skin health.
            limb.skinHealth -= Random.Range(70f, 100f) / armor;
            limb.muscleHealth -= Random.Range(50f, 100f) / armor;
            limb.bleedAmount += Random.Range(14f, 18f) / armor;

            limb.DamageWearables(0.9f);

            if (limb.isHead)
            {
                limb.body.consciousness = 0f;
                limb.body.brainHealth -= Random.Range(0f, 40f);
                // Random.value above 0.6 means a 40 percent chance to lose an eye on a head hit.
                if (Random.value > 0.6f) limb.body.RemoveEye();
            }

            // Ragdoll, pinning and camera shake only happen on the owner; the host applying a
            // client's claim skips them.
            if (Util.IsBodyLocal(limb.body))
            {
                limb.body.Ragdoll();
                if (limb.rb != null)
                    limb.rb.constraints = RigidbodyConstraints2D.FreezeAll;
                PlayerCamera.main.shaker.Shake(50f);
            }

            // The trap closes on the host as part of applying the claim, so later claims see it as
            // spent in TakeWindow.
            SpendBear(trap);

            if (Net.IsServer) RelayOf(KindBear, trap, 0f);

            Sound.Play("beartrap", trap.transform.position);
            Sound.Play("gore", limb.transform.position);
        }

        /// <summary>
        /// Closes a trap once; an already activated trap is left alone, so a relay arriving after a
        /// local close changes nothing.
        /// </summary>
        internal static void SpendBear(BearTrap trap)
        {
            if (trap == null || trap.activated) return;

            trap.activated = true;

            SpriteRenderer sr = trap.GetComponent<SpriteRenderer>();
            if (sr != null && trap.closeSprite != null)
                sr.sprite = trap.closeSprite;

            // Destroys the first child of the trap when it closes.
            if (trap.transform.childCount > 0)
                UnityEngine.Object.Destroy(trap.transform.GetChild(0).gameObject);
        }

        // --- spikes -------------------------------------------------------------

        internal static void SpikeNow(SpikeStabberScript spike, Component hit, Body body)
        {
            // A spike touching a body here rolls damage only when this machine owns that body.
            if (spike == null || body == null) return;
            if (!Util.IsBodyLocal(body)) return;

            RollSpike(spike, body, hit);
        }

        /// <summary>
        /// The spike's animation triggers a roll for the camera's body, if this machine owns it,
        /// while networking runs.
        /// </summary>
        internal static void SpikeFromAnim(SpikeStabberScript spike)
        {
            if (!Net.IsRunning || spike == null) return;

            PlayerCamera cam = PlayerCamera.main;
            if (cam != null && cam.body != null
                && Util.IsBodyLocal(cam.body))
            {
                RollSpike(spike, cam.body, null);
            }
        }

        /// <summary>
        /// Builds a limb mask along the spike, applies it locally under a per-spike cooldown and
        /// reports the result.
        /// </summary>
        private static void RollSpike(SpikeStabberScript spike, Body body, Component touch)
        {
            ushort mask = 0;

            // Every limb of the body along the spike gets its own roll.
            RaycastHit2D[] hits = Physics2D.RaycastAll(spike.transform.position, spike.transform.up, 6f);
            for (int i = 0; i < hits.Length; i++)
            {
                Transform t = hits[i].transform;
                if (t == spike.transform) continue;
                Limb limb;
                if (!t.TryGetComponent<Limb>(out limb)) continue;
                if (limb.body != body) continue;
                // Each limb on the line is kept with a 50 percent chance.
                if (Random.Range(0f, 1f) >= 0.5f) continue;

                ushort bit = Bit(limb);
                if (bit != 0 && (mask & bit) == 0) mask |= bit;
            }

            // When every roll failed, the limb that actually touched the spike is used instead, so
            // direct contact still hurts.
            if (mask == 0 && touch != null)
            {
                Limb limb;
                if (touch.TryGetComponent<Limb>(out limb) && limb.body == body)
                    mask = Bit(limb);
            }

            // A stab that hit no limb is still reported with mask 0, so the spike fires for
            // everyone.
            if (mask == 0)
            {
                TellSpike(spike, body, 0);
                return;
            }

            // Instance ids of spike and body combined; these are local to this machine and never
            // sent.
            int key = spike.GetInstanceID() ^ body.GetInstanceID();
            float now = Time.unscaledTime;

            float last;
            // Within 1.2 seconds of the last stab on this body, the roll is dropped without any
            // report.
            if (stabbed.TryGetValue(key, out last) && now < last) return;

            stabbed[key] = now + 1.2f;
            // The cap resets all cooldowns at once once more than 400 pairs are held.
            if (stabbed.Count > 400) stabbed.Clear();

            Each(body, mask, limb => ApplySpikeLimb(spike, limb));
            Sound.Play("loudStab", spike.transform.position);

            if (spike.spikeRenderer != null)
                spike.spikeRenderer.sprite = spike.hitSpikeSprite;

            Scare(spike.transform.position);
            Ignore(body);
            TellSpike(spike, body, mask);
        }

        /// <summary>
        /// Client: claims the stab on the host. Host: publishes the body if a limb was hit, and
        /// relays the stab to the other clients.
        /// </summary>
        private static void TellSpike(SpikeStabberScript spike, Body body, ushort mask)
        {
            SyncInfo si;
            if (!NetObjectRegistry.TryGetSyncInfo(spike, out si)) return;

            if (Net.IsClient)
            {
                Send(KindSpike, si.syncId, mask);
                return;
            }

            NetBody nb;
            if (mask != 0 && body != null && body.TryGetNetBody(out nb)) Publish(nb);
            Relay(KindSpike, si.syncId, 0f);
        }

        /// <summary>
        /// One spike's damage on one limb, scaled by damageMult and reduced by armour; used by the
        /// owner and by the host on accepted claims.
        /// </summary>
        private static void ApplySpikeLimb(SpikeStabberScript spike, Limb limb)
        {
            Hurt(spike, limb.body);

            float armor = limb.GetArmorReduction();
            float dmg = spike.damageMult;

            if (Util.IsBodyLocal(limb.body) && limb.rb != null)
                limb.rb.AddForce(spike.transform.up * (300f * dmg), ForceMode2D.Impulse);

            // Example with damageMult 1 and armour 1: skin loses 50 to 80, muscle 30 to 50,
            // bleeding gains up to 40, pain gains 70 to 100.
            limb.skinHealth -= Random.Range(50f, 80f) / armor * dmg;
            limb.muscleHealth -= Random.Range(30f, 50f) / armor * dmg;
            limb.bleedAmount += Random.Range(0f, 40f) / armor * dmg;
            limb.pain += Random.Range(70f, 100f) / armor * dmg;
            // Shock and adrenaline are set rather than added, so several limbs in one stab do not
            // stack them.
            limb.body.shock = 70f * dmg;
            limb.body.adrenaline = 100f;

            limb.DamageWearables(1f * dmg);

            // Example: armour 2 and damageMult 1 give 0.3 / 2 = a 15 percent bone break chance.
            if (Random.Range(0f, 1f) < 0.3f / armor * dmg) limb.BreakBone();

            if (limb.isHead)
            {
                limb.body.consciousness = 0f;
                // A head hit either damages the brain and disfigures (chance 0.5 times damageMult)
                // or takes an eye.
                if (Random.Range(0f, 1f) < 0.5f * dmg)
                {
                    limb.body.brainHealth -= Random.Range(5f, 70f) * dmg / armor;
                    limb.body.Disfigure();
                }
                else
                {
                    limb.body.RemoveEye();
                }
            }

            if (limb.isHead || limb.isVital)
                limb.body.internalBleeding += Random.Range(16f, 30f) * dmg / armor;

            limb.body.Scream();

            if (Util.IsBodyLocal(limb.body))
                PlayerCamera.main.shaker.Shake(50f);
        }

        private static void Scare(Vector2 pos)
        {
            // Startles every body with a Body or Limb collider within 15 units of the position.
            int mask = LayerMask.GetMask("Body", "Limb");
            Collider2D[] cols = Physics2D.OverlapCircleAll(pos, 15f, mask);

            for (int i = 0; i < cols.Length; i++)
            {
                Body body;
                // A body reached through both its own collider and its limbs is simply set twice
                // to the same values.
                if (cols[i].TryGetComponent<Body>(out body))
                {
                    body.eyeScareTime = 4f;
                    body.eyePanicTime = 0.5f;
                }

                Limb limb;
                if (cols[i].TryGetComponent<Limb>(out limb))
                {
                    limb.body.eyeScareTime = 4f;
                    limb.body.eyePanicTime = 0.5f;
                }
            }
        }

        // --- coil ---------------------------------------------------------------

        internal static void ArmCoil(CoilScript coil)
        {
            // Remembers the coil that is about to fire, so FinishCoil can tell its own strike from
            // a stale call.
            armedCoil = coil;
        }

        /// <summary>
        /// Reports a coil strike once: the armed coil must match, and it is cleared before anything
        /// else.
        /// </summary>
        internal static void FinishCoil(CoilScript coil, Limb limb)
        {
            if (armedCoil != coil || coil == null
                || limb == null) return;
            armedCoil = null;

            if (!limb.IsBodyLocal()) return;

            SyncInfo si;
            if (!NetObjectRegistry.TryGetSyncInfo(coil, out si)) return;

            Ignore(limb.body);

            if (Net.IsClient)
            {
                Send(KindCoil, si.syncId, Bit(limb));
                return;
            }

            NetBody nb;
            if (limb.TryGetNetBody(out nb))
            {
                Publish(nb);
                // The host tells the other clients about the coil's 30-second cooldown so their
                // copies stop firing too.
                Relay(KindCoil, si.syncId, 30f);
            }
        }

        /// <summary>
        /// The coil's effect on a whole body: every limb is damaged and set to full pain, and on
        /// the owner it is thrown away from the coil.
        /// </summary>
        private static void ApplyCoil(CoilScript coil, Limb limb)
        {
            if (coil == null || limb == null
                || limb.body == null) return;

            Hurt(coil, limb.body);

            bool mine = Util.IsBodyLocal(limb.body);
            if (mine) limb.body.Ragdoll();

            foreach (var bodyLimb in limb.body.limbs)
            {
                if (bodyLimb == null) continue;

                bodyLimb.muscleHealth -= Random.Range(0f, 40f);
                bodyLimb.skinHealth -= Random.Range(0f, 25f);
                bodyLimb.pain = 100f;

                if (mine && bodyLimb.rb != null)
                    bodyLimb.rb.velocity = ((Vector2)bodyLimb.transform.position - (Vector2)coil.transform.position).normalized * 30f;
            }

            limb.body.temperature += 5f;
            limb.body.consciousness = 0f;
            limb.body.shock = 100f;
            limb.body.respiratoryRate = 0f;
            limb.body.adrenaline = 50f;
            limb.body.fibrillationProgress = 0f;

            // Sets the cooldown and relays it, so a host-applied strike blocks further claims
            // through AcceptCoil's cooldown check.
            coil.cooldown = 30f;
            if (coil.light != null) coil.light.intensity = 1f;

            if (Net.IsServer) RelayOf(KindCoil, coil, 30f);

            Sound.Play("zap", coil.transform.position);
            if (mine) PlayerCamera.main.shaker.Shake(200f);
        }

        // --- boost pad ----------------------------------------------------------

        internal static void JumpFired(JumpPadScript pad, float cooldownBefore)
        {
            if (!Net.IsRunning || pad == null) return;
            // Only the moment the pad starts its cooldown counts: it was idle before and is
            // cooling now. Calls while it is already cooling are ignored.
            if (cooldownBefore > 0f || pad.cooldown <= 0f) return;

            SyncInfo si;
            if (!NetObjectRegistry.TryGetSyncInfo(pad, out si)) return;

            if (Net.IsClient)
            {
                Send(KindJump, si.syncId, 0);
                return;
            }

            // The host fired its own pad and tells the clients to start their 15-second cooldown.
            Relay(KindJump, si.syncId, 15f);
        }

        internal static void PlayJump(JumpPadScript pad)
        {
            if (pad == null) return;

            if (pad.light != null) pad.light.intensity = 1f;
            Sound.Play("jumppad", pad.transform.position);
        }

        /// <summary>
        /// Raises a cooldown only when the pad is idle, so a running local cooldown is not reset;
        /// zero seconds does nothing.
        /// </summary>
        internal static void RaiseIfIdle(JumpPadScript pad, byte seconds)
        {
            if (pad != null && seconds > 0 && pad.cooldown <= 0f)
                pad.cooldown = seconds;
        }

        internal static void RaiseIfIdle(CoilScript coil, byte seconds)
        {
            if (coil != null && seconds > 0 && coil.cooldown <= 0f)
                coil.cooldown = seconds;
        }

        /// <summary>
        /// Like RaiseIfIdle, but also clears didReload so the reload sound plays again near the end
        /// of the new cooldown.
        /// </summary>
        internal static void RaiseGun(GunmineScript gun, byte seconds)
        {
            if (gun == null || seconds == 0 || gun.cooldown > 0f) return;

            gun.cooldown = seconds;
            gun.didReload = false;
        }

        /// <summary>
        /// The shot's sound and muzzle particles only; no damage is done here.
        /// </summary>
        internal static void PlayGun(GunmineScript gun)
        {
            if (gun == null) return;

            Sound.Play("rifleshot", gun.transform.position);

            ParticleSystem flash = gun.GetComponentInChildren<ParticleSystem>();
            if (flash != null) flash.Play();
        }

        // The host runs every gun. A client checks whether its own body is in the line:
        // when it is and the gun is ready, that client fires the shot itself and the hit
        // is told to the host, which applies the same cooldown on every client.
        internal static void TickClientGun(GunmineScript gun)
        {
            if (!Net.IsClient || gun == null) return;

            // Only a body or limb within one unit in front of the gun counts.
            RaycastHit2D hit = Physics2D.Raycast(gun.transform.position, gun.transform.up, 1f,
                LayerMask.GetMask("Body", "Limb"));

            bool mine;
            Body body;
            mine = hit && Util.TryGetBodyFromObject(hit.collider, out body)
                && body != null && Util.IsBodyLocal(body);

            // The cooldown only runs down while no local body is in front of the gun.
            if (!mine) gun.cooldown -= Time.deltaTime;

            // The reload sound plays once as the cooldown drops below one second; didReload keeps
            // it from repeating.
            if (gun.cooldown < 1f && !gun.didReload)
            {
                gun.didReload = true;
                Sound.Play("reload", gun.transform.position);
            }

            // Fires only when ready and a local body is in front; otherwise the gun stays armed.
            if (gun.cooldown > 0f || !mine) return;

            PlayGun(gun);
            TurretScript.Shoot(new FireInfo
            {
                pos = (Vector2)gun.transform.position + (Vector2)gun.transform.up * 0.25f,
                dir = gun.transform.up,
                ignoreTrans = gun.transform
            });

            gun.didReload = false;
            // Six seconds, matching the cooldown the host uses in AcceptGun and in EndShot's
            // relay.
            gun.cooldown = 6f;
        }

        // --- turrets and mounted guns -------------------------------------------

        internal static void BeginShot()
        {
            // Clears the per-shot state. It must run before a shot's hits are noted, and EndShot
            // ends by calling it again.
            turretMask = 0;
            turretId = default(knetid);
            turretClaim = false;
            gunShot = false;
            gunId = default(knetid);
            turretLocal = null;
        }

        /// <summary>
        /// Records a hit on a local body during a shot; nothing is sent until EndShot. Remote
        /// bodies are ignored.
        /// </summary>
        internal static void NoteTurret(Body body, Limb limb)
        {
            if (!Net.IsRunning || body == null) return;
            if (!Util.IsBodyLocal(body)) return;

            NetBody nb;
            if (!body.TryGetNetBody(out nb)) return;

            // The shooter is found from the fire info last captured by the shoot patch, so this
            // must be called while that shot is the latest.
            FireInfo fi = TurretScript_Shoot_MultiplayerPatch.last_fire_info;
            GunmineScript gun = null;
            bool mounted = fi.ignoreTrans != null
                && fi.ignoreTrans.TryGetComponent<GunmineScript>(out gun);

            // On the host only the body to publish and, for a mounted gun, the gun's id are
            // remembered; no limb mask is needed.
            if (Net.IsServer)
            {
                turretLocal = nb;

                SyncInfo gsi;
                if (mounted && NetObjectRegistry.TryGetSyncInfo(gun, out gsi))
                {
                    gunShot = true;
                    gunId = gsi.syncId;
                }
                return;
            }

            // A client hit by a mounted gun claims the gun's id, and bits from several limbs add
            // up in one mask.
            if (mounted)
            {
                SyncInfo gsi;
                if (!NetObjectRegistry.TryGetSyncInfo(gun, out gsi)) return;

                gunShot = true;
                turretId = gsi.syncId;
                turretMask |= Bit(limb);
                Ignore(body);
                return;
            }

            // A shot without a TurretScript or mounted gun behind it is not claimed.
            TurretScript turret;
            if (fi.ignoreTrans == null
                || !fi.ignoreTrans.TryGetComponent<TurretScript>(out turret)) return;

            SyncInfo si;
            if (!NetObjectRegistry.TryGetSyncInfo(turret, out si)) return;

            turretClaim = true;
            turretId = si.syncId;
            turretMask |= Bit(limb);
            Ignore(body);
        }

        /// <summary>
        /// Ends a shot started with BeginShot.
        /// </summary>
        internal static void EndShot()
        {
            // The host's own body hit by the shot is published once the shot is done.
            if (turretLocal != null)
                Publish(turretLocal);

            // Host: relay the gun's 6-second cooldown. Client hit by a mounted gun: claim it as a
            // gun with the collected mask. Client hit by a turret: claim it as a turret.
            if (gunShot && Net.IsServer && gunId.id != 0) Relay(KindGun, gunId, 6f);
            // A mounted gun is told as a gun, not a turret, so the host looks for the gun.
            else if (gunShot && Net.IsClient) Send(KindGun, turretId, turretMask);
            else if (turretClaim) Send(KindTurret, turretId, turretMask);

            // Resets the state so the next shot does not inherit this one's hits.
            BeginShot();
        }

        // --- landmine -----------------------------------------------------------

        // A local step arms the mine instead of spending it, and once the delay is over the
        // body that stepped on it sets it off.
        internal static void ArmMine(MineScript mine, Component hit)
        {
            Body body;
            // A mine that has exploded, or a step by a body this machine does not own, is ignored.
            if (mine == null || mine.exploded || !IsLocal(hit, out body)) return;

            int id = mine.GetInstanceID();
            // A mine already counting down keeps its first stepper and deadline.
            if (armedMines.ContainsKey(id)) return;

            // The table is emptied whole past 64 entries, which also drops any countdown still
            // pending.
            if (armedMines.Count > 64) armedMines.Clear();
            // Example: a step at time 10.0 lets TickMine set the mine off from time 10.8.
            armedMines[id] = new ArmedMine { body = body, until = Time.time + 0.8f };
        }

        /// <summary>
        /// Polls a mine's countdown. The entry is removed before the blast, so it fires once even
        /// if the body is gone by then.
        /// </summary>
        internal static void TickMine(MineScript mine)
        {
            if (mine == null) return;

            int id = mine.GetInstanceID();
            ArmedMine armed;
            if (!armedMines.TryGetValue(id, out armed)) return;
            if (Time.time < armed.until) return;

            armedMines.Remove(id);
            if (armed.body == null) return;
            ClientMine(mine, armed.body);
        }

        // Spending the mine and telling the host are one step, and the blast lands on the
        // stepping body through the same claim as every other source.
        internal static void ClientMine(MineScript mine, Component hit)
        {
            // Applies a mine blast to the local body and claims it with the mine's id, so the host
            // consumes that mine.
            Body body;
            if (mine == null || !IsLocal(hit, out body)) return;

            SyncInfo si;
            if (!NetObjectRegistry.TryGetSyncInfo(mine, out si)) return;

            // The blast is placed one unit above the mine, the same spot ConsumeMine uses on the
            // host.
            ExplosionParams param = new ExplosionParams { position = mine.transform.position + Vector3.up };
            // A blast already applied here a moment ago at nearly the same spot is not applied
            // again.
            if (!FreshBoom(param.position)) return;
            ushort mask = ApplyBoomLocal(body, param);
            // Nothing is claimed when no limb was reached, for example when every limb is behind
            // ground.
            if (mask == 0) return;

            Ignore(body);
            Send(KindBoom, si.syncId, mask);
        }

        // A blast announced by the host is applied to the local body, and what it hit is
        // put on the wire so the host agrees.
        internal static void ClientSawBoom(knetid id, ExplosionParams param)
        {
            // Applies a host-announced blast to the camera's body if this machine owns it, then
            // claims the result.
            if (param == null || !FreshBoom(param.position)) return;

            PlayerCamera cam = PlayerCamera.main;
            if (cam == null || cam.body == null
                || !Util.IsBodyLocal(cam.body)) return;

            ushort mask = ApplyBoomLocal(cam.body, param);

            // Proximity is capped at 4 units, or at the blast range when that is smaller and
            // positive.
            bool near = KM.DistanceCheck(in param.position, cam.body.transform.position,
                Mathf.Min(4f, param.range > 0f ? param.range : 4f));
            // A body standing close with every limb shielded still claims with mask 0; the host
            // then applies the blast to all limbs (see AcceptBoom).
            if (mask == 0 && !near) return;
            // Without an id the host cannot match the blast, so the local damage stays unreported.
            if (id.id == 0) return;

            Ignore(cam.body);
            Send(KindBoom, id, mask);
        }

        // One blast gets one chance on each client, keyed by where it landed rather than by
        // its id, so two reports of nearly the same blast do not each apply it.
        private static bool FreshBoom(Vector2 pos)
        {
            // Returns false for a blast within 1 second and 2 units of the last one applied;
            // otherwise it records this one and returns true.
            float now = Time.unscaledTime;
            // Example: a blast at (10,5) at time 3.0 followed by one at (11,5) at 3.4 is dropped;
            // the same position at 4.1 is applied.
            if (now - lastLocalBoomTime < 1f && KM.DistanceCheck(in pos, in lastLocalBoom, 2f)) return false;

            lastLocalBoom = pos;
            lastLocalBoomTime = now;
            return true;
        }

        /// <summary>
        /// Applies a blast to every limb in range with open line of sight and returns the mask of
        /// limbs that were hit.
        /// </summary>
        private static ushort ApplyBoomLocal(Body body, ExplosionParams param)
        {
            ushort mask = 0;
            if (body == null || body.limbs == null) return 0;

            int index = 0;
            foreach (var limb in body.limbs)
            {
                // A null limb still advances the index, so mask bits stay aligned with positions
                // in body.limbs.
                if (limb == null) { index++; continue; }
                if (index > 15) break;

                // The ground between the blast and the limb takes the shard, so a wall keeps
                // someone behind it.
                if (GroundBlocks(param.position, limb.transform.position)
                    || !KM.DistanceCheck(in param.position, limb.transform.position, param.range))
                {
                    index++;
                    continue;
                }

                // The bit is set before the damage, so the host receives exactly the limbs that
                // were hurt here.
                mask |= (ushort)(1 << index);
                ApplyBoomLimb(limb, param, true);
                index++;
            }

            return mask;
        }

        // The blast's damage on one limb, with the push and crumple only on the owner.
        private static void ApplyBoomLimb(Limb limb, ExplosionParams param, bool local)
        {
            // Applies one limb's share of a blast. The host passes local false for a client's
            // body, so only damage numbers change and no push or ragdoll is applied.
            float armor = limb.GetArmorReduction();

            if (Random.Range(0f, 1f) < param.skinDamageChance)
                limb.skinHealth -= param.skinDamage.RandomFromRange() / armor;
            limb.muscleHealth -= param.muscleDamage.RandomFromRange() / armor;

            limb.body.shock = 100f;

            if (local)
            {
                // The body is thrown directly away from the blast centre at the blast's velocity.
                limb.body.lastTimeStepVelocity = ((Vector2)limb.body.transform.position - param.position).normalized * param.velocity;
                limb.body.Ragdoll();
            }

            // Shrapnel is only set on a limb that has none, so an earlier 5 is never overwritten
            // with 0.
            if (!limb.hasShrapnel) limb.shrapnel = Random.value < param.shrapnelChance ? 5 : 0;
            limb.DamageWearables(param.shrapnelChance);

            if (limb.isVital && Random.value < 0.5f)
                limb.body.internalBleeding += param.muscleDamage.RandomFromRange() * 0.4f / armor;
            if (Random.Range(0f, 1f) < param.bleedChance)
                limb.bleedAmount += param.bleedAmount.RandomFromRange() / armor;
            // Every chance is divided by armour. Example: boneBreakChance 0.4 with armour 2 gives
            // 20 percent.
            if (Random.Range(0f, 1f) < param.boneBreakChance / armor) limb.BreakBone();
            if (Random.Range(0f, 1f) < param.dislocationChance / armor) limb.Dislocate();

            if (!limb.isHead) return;

            limb.body.consciousness = 0f;
            if (Random.Range(0f, 1f) < 0.7f / armor)
                limb.body.brainHealth -= param.muscleDamage.RandomFromRange() / armor * 0.5f;
            if (Random.Range(0f, 1f) < param.disfigureChance / armor) limb.body.Disfigure();
            if (Random.Range(0f, 1f) < param.disfigureChance / armor) limb.body.RemoveEye();
        }

        /// <summary>
        /// True when ground lies between the two points, after stepping the origin out of any
        /// ground it starts in.
        /// </summary>
        private static bool GroundBlocks(Vector2 origin, Vector2 target)
        {
            int mask = LayerMask.GetMask("Ground");

            Vector2 delta = target - origin;
            float length = delta.magnitude;
            // Points closer than 0.05 units are never blocked.
            if (length <= 0.05f) return false;
            Vector2 dir = delta / length;

            // A blast spawned inside geometry has ground all around it, and a linecast that
            // starts inside a wall comes back wrong, so step it out first.
            float stepped = 0f;
            // The step is half a unit at a time, at most 6 units and never past the target.
            while (stepped < length && stepped < 6f && Physics2D.OverlapPoint(origin, mask) != null)
            {
                origin += dir * 0.5f;
                stepped += 0.5f;
            }
            // When the target itself is reached while still stepping through ground, the blast
            // counts as unblocked.
            if (stepped >= length) return false;

            // Only the Ground layer is checked, so bodies and items never shield each other.
            return Physics2D.Linecast(origin, target, mask).collider != null;
        }

        // The host's own blast, announced to every client just before it detonates.
        internal static void HostBoom(ExplosionParams param)
        {
            // Announces a host blast and records it for client claims.
            if (param == null) return;

            // Read later by HideRemoteBodies and PublishLocals to treat a blast that starts inside
            // ground differently.
            blastInGround = Physics2D.OverlapPoint(param.position, LayerMask.GetMask("Ground")) != null;

            // A blast spawned for a known source carries that source's id; any other takes
            // a free one.
            knetid id = pendingBoom;
            pendingBoom = default(knetid);
            // pendingBoom is used once and cleared; without one a free id is drawn.
            if (id.id == 0) id = NextBoomId();

            float until = Time.unscaledTime + BoomWindow;
            booms.Add(new Boom { id = id, until = until, param = param, who = new HashSet<ushort>() });
            // Past 32 entries only the newest 16 are kept.
            if (booms.Count > 32) booms.RemoveRange(0, booms.Count - 16);

            var writer = Net.CreateWriter(NetmsgId.CreateExplosionEffect);
            WriteBoom(writer, id, param);
            // The full parameters go out, so clients apply the same numbers the host announced.
            Net.Server_SendToClients(DeliveryMethod.ReliableUnordered, writer, ServerMain.AllClientIdsExceptHost);

            // Every body in range gets the blast as its damage cause.
            try
            {
                // Every collider in range is checked without a layer mask, and the set keeps one
                // entry per body however many limbs are in range.
                Collider2D[] cols = Physics2D.OverlapCircleAll(param.position, param.range);
                HashSet<NetBody> owners = new HashSet<NetBody>();
                for (int i = 0; i < cols.Length; i++)
                {
                    Body b;
                    NetBody nb;
                    if (Util.TryGetBodyFromObject(cols[i], out b) && b.TryGetNetBody(out nb)) owners.Add(nb);
                }
                // Each body in range gets a death-message damage event weighted 30.
                foreach (NetBody nb in owners)
                    nb.OnDamageEvent(new BodyDamageEvent(ServerMain.PickRandomDeathMessageTag("plrdeath_exploded"), nb, 30f));
            }
            catch (Exception e)
            {
                // An error while naming causes is logged; the blast has already been announced and
                // recorded by this point.
                log.error(e);
            }
        }

        /// <summary>
        /// Drops a blast id set for a source when no blast followed it.
        /// </summary>
        internal static void ClearPending()
        {
            pendingBoom = default(knetid);
        }

        // Ids from 50000 up that no synced object uses, so each blast takes a free one.
        private static knetid NextBoomId()
        {
            // Scans up to 64 ids in 50000 to 64999, starting from frameCount modulo 15000, and
            // takes the first one without a synced object.
            const ushort first = 50000;
            const ushort count = 15000;
            for (int i = 0; i < 64; i++)
            {
                // Example: frame 15005 starts at 50005 and tries 50006, 50007 and on, wrapping
                // past 64999 back to 50000.
                ushort value = (ushort)(first + ((Time.frameCount + i) % count));
                SyncInfo existing;
                if (!NetObjectRegistry.TryGetSyncInfo((knetid)value, out existing)) return (knetid)value;
            }
            // If all 64 are taken, the first candidate is reused anyway.
            return (knetid)(ushort)(first + (Time.frameCount % count));
        }

        /// <summary>
        /// The field order here must match ReadBoom exactly.
        /// </summary>
        internal static void WriteBoom(NetDataWriter writer, knetid id, ExplosionParams param)
        {
            writer.Put(param.position);
            writer.Put(param.velocity);
            writer.Put(param.range);
            writer.Put((ushort)id);
            writer.Put(param.muscleDamage.min);
            writer.Put(param.muscleDamage.max);
            writer.Put(param.skinDamage.min);
            writer.Put(param.skinDamage.max);
            writer.Put(param.skinDamageChance);
            writer.Put(param.boneBreakChance);
            writer.Put(param.dislocationChance);
            writer.Put(param.disfigureChance);
            writer.Put(param.bleedChance);
            writer.Put(param.bleedAmount.min);
            writer.Put(param.bleedAmount.max);
            writer.Put(param.shrapnelChance);
            writer.Put(param.structuralDamage);
            // A blast with no sound is sent as "explosion".
            writer.Put(param.sound ?? "explosion");
        }

        /// <summary>
        /// Reads a blast written by WriteBoom. A shorter message still gives position, velocity and
        /// range, with the remaining fields left unset.
        /// </summary>
        internal static bool ReadBoom(NetDataReader reader, out knetid id, out ExplosionParams param)
        {
            id = default(knetid);
            param = null;
            // Returns false, with param null, when not even the first fields fit.
            if (reader.AvailableBytes < 12) return false;

            Vector2 pos;
            reader.Get(out pos);
            float velocity;
            reader.Get(out velocity);
            float range;
            reader.Get(out range);

            param = new ExplosionParams { position = pos, velocity = velocity, range = range };
            // No id follows: the blast is returned with only its first three fields set.
            if (reader.AvailableBytes < 2) return true;

            reader.Get(out id);
            // Past this check the rest of the fields are read without further length checks.
            if (reader.AvailableBytes < 4) return true;
            param.muscleDamage = new RangeF(reader.GetFloat(), reader.GetFloat());
            param.skinDamage = new RangeF(reader.GetFloat(), reader.GetFloat());
            param.skinDamageChance = reader.GetFloat();
            param.boneBreakChance = reader.GetFloat();
            param.dislocationChance = reader.GetFloat();
            param.disfigureChance = reader.GetFloat();
            param.bleedChance = reader.GetFloat();
            param.bleedAmount = new RangeF(reader.GetFloat(), reader.GetFloat());
            param.shrapnelChance = reader.GetFloat();
            param.structuralDamage = reader.GetFloat();
            param.sound = reader.GetString();
            return true;
        }

        /// <summary>
        /// Colliders switched off by HideRemoteBodies, paired by index with their earlier enabled
        /// state in hiddenWas.
        /// </summary>
        private static readonly List<Collider2D> hidden = new List<Collider2D>();
        private static readonly List<bool> hiddenWas = new List<bool>();

        private static bool blastInGround;

        internal static void HideRemoteBodies()
        {
            // Only the outermost call hides; nested calls just add to the depth. Each call must be
            // matched by ShowRemoteBodies.
            if (hideDepth++ > 0) return;

            foreach (NetBody nb in NetBody.all_instances)
            {
                if (nb == null || nb.body == null) continue;
                // The local body is normally left alone; when the blast started inside ground it
                // is hidden too.
                if (nb.IsBodyLocal() && !blastInGround) continue;
                foreach (Collider2D c in nb.body.GetComponentsInChildren<Collider2D>(true))
                {
                    // Colliders that belong to items are left active.
                    if (c == null || c.GetComponentInParent<Item>() != null) continue;
                    hidden.Add(c);
                    hiddenWas.Add(c.enabled);
                    c.enabled = false;
                }
            }
        }

        /// <summary>
        /// Restores each hidden collider to its earlier state once the outermost hide is undone;
        /// extra calls at depth zero do nothing.
        /// </summary>
        internal static void ShowRemoteBodies()
        {
            if (hideDepth <= 0) return;
            if (--hideDepth > 0) return;

            for (int i = 0; i < hidden.Count; i++)
            {
                if (hidden[i] != null) hidden[i].enabled = hiddenWas[i];
            }
            hidden.Clear();
            hiddenWas.Clear();
        }

        /// <summary>
        /// After a blast, every local body within range gets its health published. On the host, a
        /// blast started inside ground is also applied to that body directly.
        /// </summary>
        internal static void PublishLocals(ExplosionParams param)
        {
            if (param == null) return;

            foreach (NetBody nb in NetBody.all_instances)
            {
                if (nb == null || nb.body == null) continue;
                if (!KM.DistanceCheck(in param.position, nb.body.transform.position, param.range)) continue;
                if (!nb.IsBodyLocal()) continue;

                if (Net.IsServer)
                {
                    // For a blast inside ground the host applies the damage itself through
                    // ApplyBoomLocal before publishing.
                    if (blastInGround) ApplyBoomLocal(nb.body, param);
                    Publish(nb);
                }
            }
        }

        /// <summary>
        /// The newest open blast with the given id; an id of 0 never matches.
        /// </summary>
        private static Boom FindBoom(knetid id)
        {
            float now = Time.unscaledTime;
            for (int i = booms.Count - 1; i >= 0; i--)
            {
                if (booms[i].until < now) continue;
                if (id.id == 0 || booms[i].id.id != id.id) continue;
                return booms[i];
            }
            return null;
        }

        /// <summary>
        /// The newest blast still open, whatever its id, used when a claim's id matches nothing.
        /// </summary>
        private static Boom LatestBoom()
        {
            float now = Time.unscaledTime;
            for (int i = booms.Count - 1; i >= 0; i--)
            {
                if (booms[i].until >= now) return booms[i];
            }
            return null;
        }

        // One mine, one blast. Only a mine that is still live comes here.
        private static void ConsumeMine(MineScript mine, knetid id)
        {
            // Marks the mine spent first, so another claim for the same mine does not explode it
            // again.
            mine.pressed = true;
            mine.exploded = true;

            if (mine.build != null)
                BuildingEntityGetters.SetHealth(mine.build, 0f, true);

            SpriteRenderer sr = mine.GetComponent<SpriteRenderer>();
            if (sr != null && mine.pressedSprite != null)
                sr.sprite = mine.pressedSprite;

            // Only the mine's position is sent to the other clients.
            var writer = Net.CreateWriter(NetmsgId.CLIENT_MineStepped);
            writer.Put((Vector2)mine.transform.position);
            Net.Server_SendToClients(DeliveryMethod.ReliableUnordered, writer, ServerMain.AllClientIdsExceptHost);

            // HostBoom takes pendingBoom as the blast id, so a HostBoom reached during
            // CreateExplosion is announced under the mine's id. The id is cleared afterwards
            // either way.
            pendingBoom = id;
            WorldGeneration.CreateExplosion(new ExplosionParams { position = mine.transform.position + Vector3.up });
            pendingBoom = default(knetid);
        }

        // --- Cold Puff ----------------------------------------------------------

        // The puff blows once on each side. The host chills the bodies around it for
        // everyone, and a client asks the host to do so instead of chilling on its own.
        internal static bool ColdPuffBlowLocal(ColdPuffScript puff)
        {
            // A null puff returns true; every handled puff returns false.
            if (puff == null) return true;

            // The private "blown" flag guards against a second blow on this side.
            Traverse t = Traverse.Create(puff).Field("blown");
            if (t.GetValue<bool>()) return false;
            t.SetValue(true);

            Vector2 pos = puff.transform.position;

            // The host chills once for everyone, so no body is chilled twice for one puff.
            if (Net.IsRunning && !Net.IsServer)
            {
                SyncInfo si;
                if (NetObjectRegistry.TryGetSyncInfo(puff.gameObject, out si) && si != null)
                {
                    // A client asks the host by sending a text command with the puff's sync id;
                    // without a sync id nothing is sent.
                    NetDataWriter cmd = Multiplayer.CreateNamedWriter("CustomCommand");
                    cmd.Put("coldpuff_blow " + si.syncId.id);
                    Net.Client_Send(DeliveryMethod.ReliableUnordered, cmd);
                }
            }
            else
            {
                // The host, or a game without networking, chills bodies within 8 units here.
                ChillBodies(puff, pos, 8f);
            }

            Body body;
            // The local body within 8 units gets its own feedback: a line of speech and an upward
            // kick of 12.
            if (Util.TryGetLocalBody(out body) && Vector2.Distance(body.transform.position, pos) < 8f)
            {
                // Only a client sets snow on its own body here; the host already did so in
                // ChillBodies.
                if (Net.IsRunning && Net.IsClient) body.snowAmount = 100f;
                if (body.talker != null)
                    body.talker.Talk("...", null, false, false);
                if (body.rb != null)
                    body.rb.velocity += Vector2.up * 12f;
            }

            BuildingEntity be = puff.GetComponent<BuildingEntity>();
            if (be != null)
                be.description = Locale.GetBuilding("coldpuffdsc2");

            UnityEngine.Object.Destroy(Utils.Create("Special/ColdPuffParticle", puff.transform.position, 0f), 10f);
            Sound.Play("puff", puff.transform.position);

            SpriteRenderer sr = puff.GetComponent<SpriteRenderer>();
            if (sr != null && puff.openSprite != null)
                sr.sprite = puff.openSprite;

            return false;
        }

        // Also run for "coldpuff_blow <entity_sync_id>" sent by a client.
        internal static void ChillBodies(ColdPuffScript puff, Vector2 puffPos, float coolRadius)
        {
            // Chills every body near a puff once per puff instance, publishing each body on the
            // host.
            if (puff == null) return;
            StaleIds.Prune<ColdPuffScript>(chilledPuffs, ref _chilledPruneAt);
            // A puff already recorded is skipped, so a client request arriving after the host's
            // own blow does nothing.
            if (!chilledPuffs.Add(puff.GetInstanceID())) return;

            bool alive = false;
            foreach (NetBody nb in NetBody.GetBodiesInRadius(puffPos, coolRadius))
            {
                Body body = nb != null ? nb.body : null;
                if (body == null) continue;
                alive = true;
                body.temperature -= 8f;
                body.snowAmount = 100f;
                if (Net.IsRunning && Net.IsServer)
                    MedicalSync.Server_QueueSendCharacterHealth(nb, true);
            }
            // With no bodies in range the puff is forgotten again, so a later call can still
            // chill.
            if (!alive) chilledPuffs.Remove(puff.GetInstanceID());
        }

        // The puff's own state when the host has already blown it and this copy is still behind.
        internal static void ApplyColdPuffBlown(ColdPuffScript puff)
        {
            // Brings a puff that lags behind the host into its blown state with no chill, speech
            // or sound.
            if (puff == null) return;

            Traverse t = Traverse.Create(puff).Field("blown");
            if (t.GetValue<bool>()) return;
            t.SetValue(true);

            BuildingEntity be = puff.GetComponent<BuildingEntity>();
            if (be != null)
                be.description = Locale.GetBuilding("coldpuffdsc2");

            SpriteRenderer sr = puff.GetComponent<SpriteRenderer>();
            if (sr != null && puff.openSprite != null)
                sr.sprite = puff.openSprite;
        }

        // --- Piston -------------------------------------------------------------

        // On a client the valve follows the host's up state: it is driven towards its end
        // position and snapped there once it arrives.
        internal static void ClientPistonFollowHost(PistonScript piston)
        {
            // Drives the valve towards the host's up or down state every frame; without a sync
            // record or valve body nothing moves.
            SyncInfo si;
            if (piston == null
                || !NetObjectRegistry.TryGetSyncInfo(piston, out si) || si == null) return;

            // The up state is read from the synced special data; any nonzero value means up.
            bool active = si.specialdata1.Value != 0;
            Traverse upField = Traverse.Create(piston).Field("up");
            bool oldUp = upField.GetValue<bool>();
            upField.SetValue(active);

            Rigidbody2D valveRb = Traverse.Create(piston).Field("piston").GetValue<Rigidbody2D>();
            if (valveRb == null && piston.transform.childCount > 0)
                valveRb = piston.transform.GetChild(0).GetComponent<Rigidbody2D>();
            if (valveRb == null) return;

            // The sound plays only on a change of state, and only when the piston is on screen or
            // has no renderer.
            if (active != oldUp)
            {
                SpriteRenderer sr = piston.GetComponent<SpriteRenderer>();
                if (sr == null || sr.isVisible)
                    Sound.Play(active ? "piston" : "unpiston", piston.transform.position, false, false);
            }

            // Continuous collision while the valve is moving up, so a body is not skipped.
            valveRb.collisionDetectionMode = (active && Time.timeScale <= 5f) ? CollisionDetectionMode2D.Continuous : CollisionDetectionMode2D.Discrete;

            // After a long frame the valve is put straight at its end position.
            if (Time.deltaTime > 0.2f)
            {
                valveRb.transform.localPosition = Vector2.up * 4f * (active ? 1f : 0f);
                valveRb.velocity = Vector2.zero;
            }
            else if (active && valveRb.transform.localPosition.y < 4f)
            {
                valveRb.velocity = (Vector2)piston.transform.up * 60f;
            }
            else if (!active && valveRb.transform.localPosition.y > 0f)
            {
                // The valve goes up at 60 and comes down at 60 × 0.3 = 18 until it reaches 4 or 0
                // on its local y.
                valveRb.velocity = (Vector2)piston.transform.up * -60f * 0.3f;
            }
            else
            {
                // At either end the valve is stopped and placed exactly at 0 or 4.
                valveRb.velocity = Vector2.zero;
                valveRb.transform.localPosition = Vector2.up * 4f * (active ? 1f : 0f);
            }

            // Only the local body is checked against the overlap while a tilted valve goes up.
            if (active && piston.transform.up.y < 0.9f)
            {
                Body body;
                if (!Util.TryGetLocalBody(out body)) return;
                Collider2D overlap = Traverse.Create(piston).Field("overlap").GetValue<Collider2D>();
                if (overlap == null && piston.transform.childCount > 1)
                    overlap = piston.transform.GetChild(1).GetComponent<Collider2D>();
                if (overlap == null) return;

                ContactFilter2D filter = default;
                filter.SetLayerMask(LayerMask.GetMask("Body"));

                // Checks at most 4 overlapping Body colliders; only the local body's own collider
                // counts, which then ragdolls and screams.
                Collider2D[] hits = new Collider2D[4];
                int count = overlap.OverlapCollider(filter, hits);
                for (int i = 0; i < count; i++)
                {
                    if (hits[i] != null && hits[i].transform == body.transform)
                    {
                        body.Ragdoll();
                        body.Scream();
                        return;
                    }
                }
            }
        }

        // --- Crystal Manifest ---------------------------------------------------

        // The host names who a lunge goes to, so only the owner of that body throws it.
        internal static void HostManifestLunged(CrystalEnemy enemy, knetid victim)
        {
            // Host only: records the named victim and tells the other clients about the lunge.
            if (!Net.IsServer || enemy == null) return;

            SyncInfo si;
            if (!NetObjectRegistry.TryGetSyncInfo(enemy, out si)) return;

            manifestVictim = victim.id;
            // The named victim is honoured for two seconds in AcceptManifest.
            manifestUntil = Time.unscaledTime + 2f;

            // An id of 0 names no victim, so no laugh is announced.
            if (victim.id != 0)
                ServerMain.Server_AnnounceSound(enemy.transform.position, "crystalenemylaugh", ServerMain.AllClientIdsExceptHost);

            var writer = Net.CreateWriter(NetmsgId.CLIENT_TrapState);
            writer.Put(KindManifest);
            writer.Put((ushort)si.syncId);
            writer.Put(0f);
            // The manifest state message carries the victim id after the usual float; RecvState
            // reads this extra field only for this kind.
            writer.Put((ushort)victim);
            Net.Server_SendToClients(DeliveryMethod.ReliableUnordered, writer, ServerMain.AllClientIdsExceptHost);
        }

        // Only the body's own owner runs the hit.
        internal static bool ManifestMayHurt(CrystalEnemy enemy, Body body)
        {
            // Offline, or with a missing enemy or body, the game's normal hit runs.
            if (!Net.IsRunning || enemy == null
                || body == null) return true;

            return Util.IsBodyLocal(body);
        }

        internal static void ManifestHurtLocal(CrystalEnemy enemy, Body body)
        {
            // Runs the lunge on a local body once per enemy and body within ManifestWindow, then
            // claims it or publishes it.
            if (enemy == null || body == null) return;
            if (!Util.IsBodyLocal(body)) return;

            SyncInfo si;
            if (!NetObjectRegistry.TryGetSyncInfo(enemy, out si)) return;

            // Combines the enemy's sync id with the body's local instance id; the key is only used
            // on this machine.
            int key = si.syncId.id ^ body.GetInstanceID();
            float now = Time.unscaledTime;

            float last;
            if (manifestClaimed.TryGetValue(key, out last) && now < last) return;
            manifestClaimed[key] = now + ManifestWindow;
            if (manifestClaimed.Count > 400) manifestClaimed.Clear();

            Limb pick = ApplyManifestLunge(enemy, body);
            Ignore(body);
            // A client sends the bit of the limb it picked, or 0 when no limb was left, so the
            // host can choose one itself.
            if (Net.IsClient) Send(KindManifest, si.syncId, pick != null ? Bit(pick) : (ushort)0);
            else
            {
                NetBody nb;
                if (body.TryGetNetBody(out nb)) Publish(nb);
            }
        }

        private static Limb ApplyManifestLunge(CrystalEnemy enemy, Body body)
        {
            // The limb is chosen at random among those still attached.
            Limb pick = PickManifestLimb(body);
            HitManifestLimb(pick);

            if (Net.IsServer && enemy != null)
            {
                // Only the host takes 100 from the enemy's building health for the lunge.
                BuildingEntity be = enemy.GetComponent<BuildingEntity>();
                if (be != null)
                    BuildingEntityGetters.SetHealth(be, BuildingEntityGetters.GetHealth(be) - 100f, true);
            }

            // The laugh plays here offline or on the host; clients hear it through the host's
            // sound announcement.
            if (enemy != null && (!Net.IsRunning || Net.IsServer))
                Sound.Play("crystalenemylaugh", enemy.transform.position, false, false, null);

            return pick;
        }

        private static Limb PickManifestLimb(Body body)
        {
            // Picks a random limb that is not dismembered, or null when none remain.
            if (body == null || body.limbs == null) return null;

            List<Limb> available = new List<Limb>();
            for (int i = 0; i < body.limbs.Length; i++)
            {
                Limb limb = body.limbs[i];
                if (limb != null && !limb.dismembered) available.Add(limb);
            }
            if (available.Count == 0) return null;
            return available[UnityEngine.Random.Range(0, available.Count)];
        }

        private static void HitManifestLimb(Limb pick)
        {
            if (pick == null || pick.body == null) return;

            // Example with armour 1: muscle falls by 35, skin by 50, pain rises by 35 and bleeding
            // by 15; armour 2 halves each.
            float armor = pick.GetArmorReduction();
            pick.DamageWearables(0.4f);
            pick.muscleHealth -= 100f * 0.35f / armor;
            pick.skinHealth -= 100f * 0.5f / armor;
            pick.pain += 100f * 0.35f / armor;
            pick.bleedAmount += 100f * 0.15f / armor;

            Body victim = pick.body;
            victim.adrenaline += 100f * 0.7f;
            victim.stamina = 100f;
            victim.eyePanicTime = 0.5f;
            victim.Scream();
            victim.Ragdoll();
            victim.DoGoreSound();
        }

        private static bool AcceptManifest(knetid id, NetBody nb, ushort mask)
        {
            // Accepts a lunge claim for a synced crystal enemy.
            SyncInfo si;
            if (!NetObjectRegistry.TryGetSyncInfo(id, out si) || si.go == null) return false;

            CrystalEnemy enemy;
            if (!si.go.TryGetComponent<CrystalEnemy>(out enemy)) return false;

            // A claim from the victim the host named, within its time, passes without a distance
            // check; any other must be within contact reach.
            bool told = manifestVictim != 0 && nb.netId.id == manifestVictim && Time.unscaledTime <= manifestUntil;
            if (!told && !Near(enemy, nb.body)) return false;
            if (!TakeWindow(KindManifest, id, nb.netId, false, ManifestWindow)) return false;

            // A claim without a limb gets a random limb chosen by the host.
            if (mask == 0)
            {
                Limb pick = PickManifestLimb(nb.body);
                if (pick != null) mask = Bit(pick);
            }

            Each(nb.body, mask, HitManifestLimb);

            BuildingEntity be = enemy.GetComponent<BuildingEntity>();
            // The enemy loses 100 only while above 0.5 health, so claims on a dead enemy do not
            // push it further below zero.
            if (be != null && BuildingEntityGetters.GetHealth(be) > 0.5f)
                BuildingEntityGetters.SetHealth(be, BuildingEntityGetters.GetHealth(be) - 100f, true);

            Publish(nb);
            return true;
        }


        // Drone Cryo --------------------------------------------------------

        // On a client the host's position drives the drone and its own rigidbody is switched
        // off. The open state follows the host's snapshot.
        internal static void ClientCryoFollowHost(LaserDroneScript drone)
        {
            // Keeps a client's drone on the host's interpolated position and open state.
            SyncInfo si;
            if (drone == null || !NetObjectRegistry.TryGetSyncInfo(drone, out si)) return;

            Vector2 pos = si._position.InterpolatedValue;
            drone.transform.position = pos;

            Rigidbody2D body;
            if (drone.TryGetComponent<Rigidbody2D>(out body) && body != null)
            {
                // Physics is switched off so local forces cannot move the drone away from the
                // host's position.
                body.simulated = false;
                body.position = pos;
                body.velocity = Vector2.zero;
            }

            bool open = si.specialdata1.Value != 0;
            if (drone.open != open) ApplyCryoOpenVisual(drone, open);
            // openAmount moves by 2 per second, so a full open or close takes half a second.
            drone.openAmount = Mathf.MoveTowards(drone.openAmount, open ? 1f : 0f, Time.deltaTime * 2f);
        }

        // Flips the drone out of its hidden state, with no heat and no line.
        private static void ApplyCryoOpenVisual(LaserDroneScript drone, bool open)
        {
            // Opening from hidden reveals the drone once; closing only clears the flag.
            if (drone == null) return;

            if (open && drone.hidden)
            {
                drone.hidden = false;
                if (drone.render != null && drone.openSprite != null)
                    drone.render.sprite = drone.openSprite;

                BuildingEntity building = drone.GetComponent<BuildingEntity>();
                if (building != null)
                {
                    building.ignoreBodyOptimize = true;
                    building.fullName = Locale.GetBuilding("laserdrone2");
                    building.description = Locale.GetBuilding("laserdronedsc2");
                }

                LookTarget look = drone.GetComponent<LookTarget>();
                if (look != null) look.enabled = true;
            }

            drone.open = open;
        }

        // The ray, heat and first-hit selection, run once on the host. A body the host owns
        // is hurt here; a body another client owns is hurt by that client from the relayed shot.
        internal static void HostCryoFire(LaserDroneScript drone)
        {
            // Fires one cryo shot on the host: heat, world damage and the first body on the ray.
            if (drone == null || drone.barrel == null) return;

            Traverse overheatField = Traverse.Create(drone).Field("overheat");
            if (overheatField.GetValue<bool>()) return;

            // An overheated drone does not fire and gains no heat.
            drone.AddHeat(30f);

            Vector2 origin = drone.barrel.position;
            Vector2 dir = drone.barrel.up;
            RaycastHit2D[] hits = Physics2D.RaycastAll(origin, dir, CryoReach, LayerMask.GetMask("Ground", "Body", "Limb"));
            Vector2 end = origin + dir * CryoReach;
            // One random scale per shot: building damage ranges from 42.5 to 57.5 and limb damage
            // from 12.75 to 17.25.
            float damageScale = Random.Range(0.85f, 1.15f);
            float buildingDamage = damageScale * 50f;
            float limbDamage = damageScale * 15f;
            Body hostBody = null;

            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit2D hit = hits[i];
                if (hit.transform == drone.transform) continue;

                BuildingEntity building;
                // A building that can be hit takes damage, and the ray carries on past it.
                if (hit.collider.TryGetComponent<BuildingEntity>(out building) && !building.cantHit)
                {
                    building.health -= buildingDamage;
                    if (building.animal)
                    {
                        building.gameObject.SendMessage("AnimalHit", buildingDamage);
                        Sound.Play("gore" + Random.Range(1, 6).ToString(), hit.point);
                    }
                    WorldGeneration.CreateDamageNumber(hit.point, (int)buildingDamage);
                }
                else if (hit.collider.gameObject.layer == 6)
                {
                    // A collider on layer 6 takes block damage half a unit past the hit and ends
                    // the line there.
                    WorldGeneration.world.DamageBlock(hit.point + dir * 0.5f, buildingDamage, true, false);
                    WorldGeneration.CreateDamageNumber(hit.point, (int)buildingDamage);
                    end = hit.point;
                    break;
                }

                // Anything with a rigidbody is pushed along the ray with the building damage as
                // impulse.
                if ((bool)hit.rigidbody)
                    hit.rigidbody.AddForceAtPosition(dir * buildingDamage, hit.point, ForceMode2D.Impulse);

                Body body = null;
                Limb limb;
                if (hit.collider.TryGetComponent<Limb>(out limb)) body = limb.body;
                if (body == null) hit.collider.TryGetComponent<Body>(out body);

                if (body != null)
                {
                    end = hit.point;
                    // The first body ends the ray. A body owned elsewhere is left to its owner,
                    // which is hurt through the relayed shot cue.
                    if (!Util.IsBodyLocal(body)) break;
                    ApplyCryoLimbHit(body, hit.point, limbDamage);
                    hostBody = body;
                    break;
                }
            }

            SpawnCryoLine(origin, end);

            SyncInfo drSi;
            if (NetObjectRegistry.TryGetSyncInfo(drone, out drSi))
            {
                // The window opens at the moment of firing, so clients' cryo claims from this shot
                // join it.
                OpenWindow(KindCryo, drSi.syncId, false, CryoWindow);
                Relay(KindCryo, drSi.syncId, 0f);
                NetBody hostNb;
                if (hostBody != null && hostBody.TryGetNetBody(out hostNb))
                    Publish(hostNb);
            }
        }

        // The cryo hit on a body, run on the body's own owner and claimed once per shot.
        internal static void ApplyCryoHurtLocal(LaserDroneScript drone, Body body, Vector2 hitPoint, float limbDmg)
        {
            // Applies a cryo hit to a local body at most once per drone and body every 0.4
            // seconds, then claims or publishes it.
            if (drone == null || body == null) return;
            if (!Util.IsBodyLocal(body)) return;

            SyncInfo drSi;
            if (!NetObjectRegistry.TryGetSyncInfo(drone, out drSi)) return;

            int key = drSi.syncId.id ^ body.GetInstanceID();
            float now = Time.unscaledTime;
            float last;
            if (cryoClaimed.TryGetValue(key, out last) && now < last) return;
            cryoClaimed[key] = now + CryoWindow;
            if (cryoClaimed.Count > 400) cryoClaimed.Clear();

            ApplyCryoLimbHit(body, hitPoint, limbDmg);
            Ignore(body);
            // A client's cryo claim carries no limb; the host picks the limb from the body's
            // position.
            if (Net.IsClient) Send(KindCryo, drSi.syncId, 0);
            else
            {
                NetBody nb;
                if (body.TryGetNetBody(out nb)) Publish(nb);
            }
        }

        private static void ApplyCryoLimbHit(Body body, Vector2 hitPoint, float limbDmg)
        {
            // Damages the limb closest to the hit point and cools the body by half a degree.
            if (body == null) return;
            body.DoGoreSound();

            Limb limb = body.GetClosestLimb(hitPoint);
            if (limb == null) return;

            float armorRed = limb.GetArmorReduction();
            // Example: 15 damage with armour 1.5 adds 10 pain, takes 10 skin health and 2.5 muscle
            // health.
            limb.pain += limbDmg / armorRed;
            body.adrenaline += 25f;
            limb.skinHealth -= limbDmg / armorRed;
            limb.muscleHealth -= limbDmg / armorRed * 0.25f;
            limb.DamageWearables(0.015f);
            body.stamina += 35f;
            body.temperature -= 0.5f;
            body.CreateCloudSmall(hitPoint, Vector2.zero);
        }

        private static void SpawnCryoLine(Vector2 start, Vector2 end)
        {
            // An instance that cannot be created returns early, before any sound plays.
            GameObject line = (GameObject)UnityEngine.Object.Instantiate(Resources.Load("Special/DroneCryoLine"), Vector2.zero, Quaternion.identity);
            if (line == null) return;

            LineRenderer renderer = line.GetComponent<LineRenderer>();
            if (renderer != null)
            {
                renderer.SetPosition(0, start);
                renderer.SetPosition(1, end);
            }
            Sound.Play("droneFire1", end, false, false);

            // The line fades out on every client.
            if (line.GetComponent<LaserDroneCryoLine>() == null)
                line.AddComponent<LaserDroneCryoLine>();
        }

        // The shot as every client sees it, without the heat. The first body along the ray
        // ends the line, and only a body this client owns is hurt.
        private static void ClientCryoShotCue(LaserDroneScript drone)
        {
            // Replays a relayed cryo shot on a client: the line and the local body's hit, without
            // any heat or world damage.
            if (drone == null || drone.barrel == null) return;

            Vector2 origin = drone.barrel.position;
            Vector2 dir = drone.barrel.up;
            RaycastHit2D[] hits = Physics2D.RaycastAll(origin, dir, CryoReach, LayerMask.GetMask("Ground", "Body", "Limb"));
            Vector2 end = origin + dir * CryoReach;
            // The damage is rolled here on its own, not taken from the host's roll.
            float limbDamage = Random.Range(0.85f, 1.15f) * 15f;

            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit2D hit = hits[i];
                if (hit.transform == drone.transform) continue;

                if (hit.collider.gameObject.layer == 6)
                {
                    end = hit.point;
                    break;
                }

                Body body = null;
                Limb limb;
                if (hit.collider.TryGetComponent<Limb>(out limb)) body = limb.body;
                if (body == null) hit.collider.TryGetComponent<Body>(out body);

                if (body != null)
                {
                    end = hit.point;
                    // Only a body owned here is hurt; a remote body just ends the line.
                    if (Util.IsBodyLocal(body)) ApplyCryoHurtLocal(drone, body, hit.point, limbDamage);
                    break;
                }
            }

            SpawnCryoLine(origin, end);
        }

        private static bool AcceptCryo(knetid id, NetBody nb)
        {
            // Accepts a cryo claim when the drone is within CryoReach of the body and this player
            // is new in the drone's window.
            SyncInfo si;
            if (!NetObjectRegistry.TryGetSyncInfo(id, out si) || si.go == null) return false;

            LaserDroneScript drone;
            if (!si.go.TryGetComponent<LaserDroneScript>(out drone)) return false;
            if (nb.body == null || !KM.DistanceCheck(drone.transform.position, nb.body.transform.position, CryoReach)) return false;
            if (!TakeWindow(KindCryo, id, nb.netId, false, CryoWindow)) return false;

            // The host damages the limb nearest the body's root with its own roll.
            ApplyCryoLimbHit(nb.body, nb.body.transform.position, Random.Range(0.85f, 1.15f) * 15f);
            Publish(nb);
            return true;
        }

        // --- wire ---------------------------------------------------------------

        [ServerReceiverAttribute(NetmsgId.SERVER_TrapClaim)]
        private static void Recv(knetid clientId, NetDataReader reader)
        {
            // The host's entry point for claims. Fields are read in the order Send writes them:
            // kind, id, mask, float.
            byte kind;
            reader.Get(out kind);

            knetid id;
            reader.Get(out id);

            ushort mask;
            reader.Get(out mask);

            float ignoredTime;
            reader.Get(out ignoredTime);

            NetBody nb;
            ScavPlayer player;
            // The claim always concerns the sending player's own body; a claim from a client
            // without one is dropped.
            if (!ScavPlayer.TryGetPlayerAndNetBodyFromClientId(clientId, out player, out nb)
                || nb == null || nb.body == null) return;

            // A jump pad claim changes no health, so it never reaches the publish fallback.
            if (kind == KindJump)
            {
                AcceptJump(id, nb);
                return;
            }

            // Unknown kinds fall through with kept false and get the fallback publish.
            bool kept = false;
            if (kind == KindBear) kept = AcceptBear(id, nb, mask);
            else if (kind == KindSpike) kept = AcceptSpike(id, nb, mask);
            else if (kind == KindCoil) kept = AcceptCoil(id, nb, mask);
            else if (kind == KindTurret) kept = AcceptTurret(id, nb, mask);
            else if (kind == KindGun) kept = AcceptGun(id, nb, mask);
            else if (kind == KindBoom) kept = AcceptBoom(id, nb, mask);
            else if (kind == KindManifest) kept = AcceptManifest(id, nb, mask);
            else if (kind == KindCryo) kept = AcceptCryo(id, nb);
            else if (kind == KindGlass) kept = AcceptGlass(id, nb, mask);
            else if (kind == KindTrader) kept = AcceptTrader(id, nb, mask);

            // A refused claim still gets the canonical state sent back to its owner.
            if (!kept) Publish(nb);
        }

        // A shard counts as gone only while its synced object still exists.
        internal static bool GlassBlocked(knetid id)
        {
            // A shard recorded as gone whose synced object is missing or destroyed is forgotten
            // and no longer blocks.
            if (id.id == 0 || !glassGone.Contains(id.id)) return false;
            SyncInfo si;
            if (!NetObjectRegistry.NetIdToSyncInfoDict.TryGetValue(id, out si) || si == null || si.IsDestroyed)
            {
                glassGone.Remove(id.id);
                return false;
            }
            return true;
        }

        // Spent before telling the host, so two shards crossing the same body in one frame
        // do not both report. The host destroys the shard, so every client ends up without it.
        internal static void GlassHitLocal(GroundGlass shard, Body body)
        {
            // A local body stepping on a shard: the shard is spent at once, the foot or its shoe
            // takes the hit, and the host is told.
            if (shard == null || body == null) return;
            if (!Util.IsBodyLocal(body)) return;
            // Only a shard below the body's root position counts.
            if (shard.transform.position.y >= body.transform.position.y) return;

            knetid id;
            SyncInfo si;
            // A shard already spent returns here, so a second trigger in the same frame does
            // nothing.
            if (!BeginGlass(shard, out id, out si)) return;

            Item wear = body.GetWearableBySlotID("feet");
            ushort mask = 0;

            // Shoes take a durability hit instead of the foot and no limb is reported.
            if (wear)
            {
                wear.SetCondition(wear.condition - 0.1f * wear.Stats.wearableHitDurabilityLossMultiplier);
                Sound.Play("glassshard", shard.transform.position);
                Sound.Play("glass", shard.transform.position);
            }
            else
            {
                // One of limbs 11 or 14 at random. If it is dismembered, the first connected limb
                // is used instead, repeating until one is attached or there are no more.
                Limb limb = Random.value > 0.5f ? body.limbs[11] : body.limbs[14];
                while (limb != null && limb.dismembered && limb.connectedLimbs != null && limb.connectedLimbs.Length != 0)
                    limb = limb.connectedLimbs[0];

                if (limb != null)
                {
                    ApplyGlassLimb(limb);
                    mask = Bit(limb);
                    Ignore(body);
                }
            }

            if (Net.IsClient)
            {
                // The host is told whenever the shard has an id, with or without a limb hit.
                if (id.id != 0) Send(KindGlass, id, mask);
            }
            else
            {
                NetBody nb;
                // The host notes the hurt so a late claim for the same shard and player is not
                // applied twice.
                if (mask != 0 && body.TryGetNetBody(out nb))
                {
                    NoteGlassHurt(id, nb.netId);
                    Publish(nb);
                }
            }

            // The shard is removed on this side in every case, hit or not.
            FinishGlass(shard, id, si);
        }

        // A shard the host saw a remote body step on goes on the host's side too.
        internal static void GlassHostSawRemote(GroundGlass shard)
        {
            // Host only: removes a shard that a remote body stepped on, without hurting anyone.
            if (!Net.IsServer || shard == null) return;

            knetid id;
            SyncInfo si;
            if (!BeginGlass(shard, out id, out si)) return;
            FinishGlass(shard, id, si);
        }

        private static bool BeginGlass(GroundGlass shard, out knetid id, out SyncInfo si)
        {
            id = default(knetid);
            si = null;
            // Spends a shard exactly once: a GlassSpent marker makes later calls return false.
            if (shard == null) return false;
            if (shard.GetComponent<GlassSpent>() != null) return false;

            shard.gameObject.AddComponent<GlassSpent>();

            // Colliders are switched off at once so the shard cannot trigger again before it is
            // destroyed.
            Collider2D[] cols = shard.GetComponents<Collider2D>();
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] != null) cols[i].enabled = false;
            }

            // A shard with no synced object keeps id 0 and is still spent.
            TryShard(shard, out id, out si);
            if (id.id != 0) glassGone.Add(id.id);
            return true;
        }

        private static void FinishGlass(GroundGlass shard, knetid id, SyncInfo si)
        {
            if (id.id != 0) glassGone.Add(id.id);

            // Only the host destroys the synced object; every side destroys its local game object.
            if (Net.IsServer && si != null && !si.IsDestroyed) si.Destroy();
            if (shard != null) UnityEngine.Object.Destroy(shard.gameObject);

            // Past 2000 gone shards both tracking sets are emptied.
            if (glassGone.Count > 2000)
            {
                glassGone.Clear();
                glassHurt.Clear();
            }
        }

        private static void NoteGlassHurt(knetid shard, knetid player)
        {
            if (shard.id == 0) return;
            // Example: shard 12 and player 3 give (12 << 16) ^ 3 = 786435.
            glassHurt.Add((shard.id << 16) ^ player.id);
        }

        private static bool TryShard(GroundGlass shard, out knetid id, out SyncInfo si)
        {
            id = default(knetid);
            si = null;
            // Walks up from the shard to the first transform with a synced object and takes its
            // id.
            for (Transform t = shard.transform; t != null; t = t.parent)
            {
                if (NetObjectRegistry.TryGetSyncInfo(t.gameObject, out si) && si != null)
                {
                    id = si.syncId;
                    return true;
                }
            }
            return false;
        }

        private static void ApplyGlassLimb(Limb limb)
        {
            if (limb == null) return;

            limb.skinHealth -= Random.Range(25f, 40f);
            limb.muscleHealth -= 20f;
            limb.bleedAmount += Random.Range(5f, 20f);
            limb.pain += 80f;
            limb.shrapnel = 5;
            limb.body.adrenaline = 70f;
            // The glass sprite on the limb stays up to 60 seconds and goes once the limb has no
            // shrapnel.
            limb.CreateTemporarySprite(Resources.Load<Sprite>("Special/footglass"), 0f, null, false, 60f, x => !x.hasShrapnel);

            if (WoundView.view != null)
                WoundView.view.AddImageToLimb(limb, Resources.Load<Sprite>("Special/footglasshealthpanel"), false, x => !x.hasShrapnel || x.dismembered);

            Sound.Play("glassshard", limb.transform.position);
            limb.body.DoGoreSound();
            if (limb.body.talker != null)
                limb.body.talker.Invoke("TalkGlass", 30f);
        }

        private static bool AcceptGlass(knetid id, NetBody nb, ushort mask)
        {
            // Glass claims return true, so a refused glass claim never triggers the fallback
            // publish.
            if (id.id == 0 || nb == null || nb.body == null)
                return true;

            // Noted before the shard is finished, so a repeat from the same player is not damaged
            // again.
            bool fresh = NoteGlassHurtOnce(id, nb.netId);

            // The shard is removed on the host either way; without a synced object it is only
            // marked gone.
            SyncInfo si;
            if (NetObjectRegistry.TryGetSyncInfo(id, out si))
                FinishGlass(si.go != null ? si.go.GetComponent<GroundGlass>() : null, id, si);
            else
                glassGone.Add(id.id);

            // A claim without a limb, or a repeated one, stops after the shard is removed.
            if (mask == 0 || !fresh) return true;

            Each(nb.body, mask, limb =>
            {
                // A limb that already has shrapnel is not hurt again.
                if (limb != null && !limb.hasShrapnel) ApplyGlassLimb(limb);
            });
            Publish(nb);
            return true;
        }

        private static bool NoteGlassHurtOnce(knetid shard, knetid player)
        {
            if (shard.id == 0) return false;
            return glassHurt.Add((shard.id << 16) ^ player.id);
        }

        private static void AcceptJump(knetid id, NetBody nb)
        {
            // The host fires a pad for a client: only when the pad is idle and within 64 units of
            // the player's body.
            SyncInfo si;
            JumpPadScript pad;
            if (!NetObjectRegistry.TryGetSyncInfo(id, out si) || si.go == null
                || !si.go.TryGetComponent<JumpPadScript>(out pad)) return;

            if (pad.cooldown > 0f) return;

            if (!KM.DistanceCheck(pad.transform.position, nb.body.transform.position, CryoReach)) return;

            pad.cooldown = 15f;
            PlayJump(pad);
            Relay(KindJump, id, pad.cooldown);
        }

        [ClientReceiverAttribute(NetmsgId.CLIENT_TrapState, true)]
        // The client's own cooldown is raised too, so its copy of a pad or coil does not
        // stay open after another client already set it off.
        private static void RecvState(knetid sender, NetDataReader reader)
        {
            // Reads kind, id and seconds in the order Relay writes them; the manifest kind carries
            // one more field.
            byte kind;
            reader.Get(out kind);

            knetid id;
            reader.Get(out id);

            float seconds;
            reader.Get(out seconds);

            SyncInfo si;
            // A state for an object this client does not have is dropped; for the manifest kind
            // its extra field is then left unread.
            if (!NetObjectRegistry.TryGetSyncInfo(id, out si) || si.go == null) return;

            JumpPadScript pad;
            if (kind == KindJump && si.go.TryGetComponent<JumpPadScript>(out pad))
            {
                // The pad's effects only play when it was idle here, so a client that already
                // fired it does not play them twice.
                bool open = pad.cooldown <= 0f;
                // Seconds are rounded up and clamped to 0 to 255. Example: 15.0 gives 15, and 0.2
                // gives 1.
                RaiseIfIdle(pad, (byte)Mathf.Clamp(Mathf.CeilToInt(seconds), 0, 255));
                if (open) PlayJump(pad);
                return;
            }

            CoilScript coil;
            if (kind == KindCoil && si.go.TryGetComponent<CoilScript>(out coil))
            {
                RaiseIfIdle(coil, (byte)Mathf.Clamp(Mathf.CeilToInt(seconds), 0, 255));
                return;
            }

            BearTrap bear;
            if (kind == KindBear && si.go.TryGetComponent<BearTrap>(out bear))
            {
                SpendBear(bear);
                return;
            }

            SpikeStabberScript spike;
            if (kind == KindSpike && si.go.TryGetComponent<SpikeStabberScript>(out spike))
            {
                // The spike is stabbed only if it has not already activated here.
                if (!spike.activated) spike.Stab();
                return;
            }

            GunmineScript gun;
            if (kind == KindGun && si.go.TryGetComponent<GunmineScript>(out gun))
            {
                bool open = gun.cooldown <= 0f;
                RaiseGun(gun, (byte)Mathf.Clamp(Mathf.CeilToInt(seconds), 0, 255));
                if (open) PlayGun(gun);
                return;
            }

            CrystalEnemy enemy;
            if (kind == KindManifest && si.go.TryGetComponent<CrystalEnemy>(out enemy))
            {
                knetid who;
                reader.Get(out who);

                Body me;
                NetBody mine;
                // Only the victim the host named, and only on its own machine, runs the lunge.
                if (who.id != 0 && Util.TryGetLocalBody(out me) && me.TryGetNetBody(out mine) && mine.netId.id == who.id)
                    ManifestHurtLocal(enemy, me);
                return;
            }

            LaserDroneScript drone;
            if (kind == KindCryo && si.go.TryGetComponent<LaserDroneScript>(out drone))
                ClientCryoShotCue(drone);
        }


        // One blow from the trader, told by the client whose body took it.
        internal static void AfterLocalTrader(TraderScript trader, ushort limbBit)
        {
            // Client only: claims the trader's hit on the limbs in limbBit.
            if (trader == null || limbBit == 0 || !Net.IsClient) return;

            SyncInfo si;
            if (!NetObjectRegistry.TryGetSyncInfo(trader, out si)) return;

            // The local body keeps its own prediction until the host's state arrives.
            Body mine;
            if (Util.TryGetLocalBody(out mine)) Ignore(mine);

            Send(KindTrader, si.syncId, limbBit);
        }

        private static bool AcceptTrader(knetid id, NetBody nb, ushort mask)
        {
            // A claim needs a limb bit and a body with limbs; a refusal triggers the fallback
            // publish.
            if (mask == 0 || nb == null || nb.body == null || nb.body.limbs == null) return false;

            SyncInfo si;
            TraderScript trader;
            if (!NetObjectRegistry.TryGetSyncInfo(id, out si) || si.go == null || !si.go.TryGetComponent<TraderScript>(out trader)) return false;
            // Only a hostile trader can be claimed.
            if (!trader.hostile) return false;

            // Stops a trader that was never anywhere near the body.
            if (!KM.DistanceCheck(trader.transform.position, nb.body.transform.position, 12f)) return false;
            if (!TakeWindow(KindTrader, id, nb.netId, false, TraderWindow)) return false;

            // Only the first limb named in the claim takes the blow.
            Limb limb = null;
            int index = -1;
            int used = 0;
            // Walks limbs in array order to find the lowest set bit; null entries still count as
            // positions.
            foreach (Limb l in nb.body.limbs)
            {
                if (used > 15) break;
                if (l != null && (mask & (1 << used)) != 0) { limb = l; index = used; break; }
                used++;
            }
            if (limb == null) return false;

            ApplyTraderHit(trader, limb, index);
            Publish(nb);

            // The swing is relayed with the victim's position and, when the body has a player, its
            // player id.
            TraderCommit.RelaySwing(trader, nb.body.transform.position, nb.plr ? nb.plr.playerId : default(knetid));
            return true;
        }

        // The trader's hit on one limb, scaled by the trader's character.
        private static void ApplyTraderHit(TraderScript trader, Limb limb, int index)
        {
            // Example with armour 1 and character 2: muscle falls by 26, pain rises by 58.5 and
            // skin falls by 31.2 to 52.
            float dmg = 1f;
            if (trader.character == 1) dmg = 0.9f;
            if (trader.character == 2) dmg = 1.3f;

            float armor = limb.GetArmorReduction();
            limb.muscleHealth -= 20f / armor * dmg;
            limb.skinHealth -= Random.Range(24f, 40f) / armor * dmg;
            limb.bleedAmount += Random.value * 12f / armor * dmg;
            limb.pain += 45f / armor * dmg;
            limb.DamageWearables(0.3f * dmg);
            limb.body.adrenaline = 100f;
            limb.body.DoGoreSound();

            // Only character 2 can dismember, with a 10 percent chance, and never the limbs at
            // positions 0 to 2.
            if (trader.character == 2 && Random.value < 0.1f && index > 2) limb.Dismember();

            // The trader is recorded as the source of the damage.
            BuildingEntity hitter = trader.GetComponent<BuildingEntity>();

            NetBody nb;
            if (hitter != null && limb.body.TryGetNetBody(out nb))
                nb.OnDamageEvent(new BodyDamageEvent(hitter, nb, 10f));
        }

        // --- host side claims ----------------------------------------------------

        private static bool AcceptBear(knetid id, NetBody nb, ushort mask)
        {
            // Accepts a bear claim for a synced trap near the player's body.
            SyncInfo si;
            BearTrap trap;
            if (!NetObjectRegistry.TryGetSyncInfo(id, out si) || si.go == null
                || !si.go.TryGetComponent<BearTrap>(out trap)) return false;

            if (!Near(trap, nb.body)) return false;
            // A trap that is already closed only admits players while its window is still open, so
            // bodies caught together can share it.
            if (!TakeWindow(KindBear, id, nb.netId, trap.activated, BearWindow)) return false;

            Limb limb = null;
            // The lambda overwrites limb on each match, so the last limb set in the mask is used.
            Each(nb.body, mask, l => limb = l);
            if (limb == null) return false;

            // ApplyBear closes the trap and relays it, so the other clients see it spent.
            ApplyBear(trap, limb);
            Publish(nb);
            return true;
        }

        private static bool AcceptSpike(knetid id, NetBody nb, ushort mask)
        {
            SyncInfo si;
            SpikeStabberScript spike;
            // Accepts a spike claim when the spike is near the player's body.
            if (!NetObjectRegistry.TryGetSyncInfo(id, out si) || si.go == null
                || !si.go.TryGetComponent<SpikeStabberScript>(out spike)) return false;

            if (!Near(spike, nb.body)) return false;

            // A stab that hit nothing still fires the spike for everyone.
            if (mask == 0)
            {
                OpenWindow(KindSpike, id, spike.activated, SpikeWindow);
                if (!spike.activated) spike.Stab();
                RelayOf(KindSpike, spike, 0f);
                return true;
            }

            // A claim with limbs needs a place in the window; an already fired spike only admits
            // players inside its open window.
            if (!TakeWindow(KindSpike, id, nb.netId, spike.activated, SpikeWindow)) return false;

            if (!spike.activated) spike.Stab();
            RelayOf(KindSpike, spike, 0f);

            Each(nb.body, mask, limb => ApplySpikeLimb(spike, limb));

            if (spike.spikeRenderer != null)
                spike.spikeRenderer.sprite = spike.hitSpikeSprite;

            Publish(nb);
            return true;
        }

        private static bool AcceptCoil(knetid id, NetBody nb, ushort mask)
        {
            // Accepts a coil claim; the coil's cooldown, not a window, limits it to one strike.
            SyncInfo si;
            CoilScript coil;
            if (!NetObjectRegistry.TryGetSyncInfo(id, out si) || si.go == null
                || !si.go.TryGetComponent<CoilScript>(out coil)) return false;

            // A coil still cooling, whether from ApplyCoil or RaiseIfIdle, refuses the claim.
            if (coil.cooldown > 0f) return false;
            if (!Near(coil, nb.body)) return false;

            Limb limb = null;
            // The last limb in the mask is used; with none, the body's first limb stands in.
            Each(nb.body, mask, l => limb = l);

            if (limb == null && nb.body.limbs != null)
            {
                foreach (Limb bodyLimb in nb.body.limbs)
                {
                    if (bodyLimb != null)
                    {
                        limb = bodyLimb;
                        break;
                    }
                }
            }
            if (limb == null) return false;

            ApplyCoil(coil, limb);
            Publish(nb);
            return true;
        }

        private static bool AcceptTurret(knetid id, NetBody nb, ushort mask)
        {
            // A turret claim must name limbs.
            if (mask == 0) return false;

            SyncInfo si;
            TurretScript turret;
            if (!NetObjectRegistry.TryGetSyncInfo(id, out si) || si.go == null
                || !si.go.TryGetComponent<TurretScript>(out turret)) return false;

            // Key from turret id and player id. Example: turret 7 and player 2 give (7 << 16) ^ 2
            // = 458754.
            int key = (id.id << 16) ^ nb.netId.id;
            float now = Time.unscaledTime;

            float next;
            if (turretNext.TryGetValue(key, out next) && now < next) return false;
            // One burst per turret and player every 0.15 seconds.
            turretNext[key] = now + 0.15f;
            if (turretNext.Count > 400) turretNext.Clear();

            // Each named limb takes the same shot damage the turret applies locally.
            Each(nb.body, mask, limb => TurretScript_Shoot_MultiplayerPatch.Stolen_ShootApplyDamageLimb(limb, null, false));
            Publish(nb);
            return true;
        }

        private static bool AcceptGun(knetid id, NetBody nb, ushort mask)
        {
            // A gun claim must name limbs, and the gun must be ready on the host.
            if (mask == 0) return false;

            SyncInfo si;
            GunmineScript gun;
            if (!NetObjectRegistry.TryGetSyncInfo(id, out si) || si.go == null
                || !si.go.TryGetComponent<GunmineScript>(out gun)) return false;

            if (gun.cooldown > 0f) return false;

            // The host starts the gun's 6-second cooldown and relays it, so a second claim in that
            // time is refused.
            gun.cooldown = 6f;
            gun.didReload = false;
            PlayGun(gun);
            Relay(KindGun, id, 6f);

            Each(nb.body, mask, limb => TurretScript_Shoot_MultiplayerPatch.Stolen_ShootApplyDamageLimb(limb, null, false));
            Publish(nb);
            return true;
        }

        private static bool AcceptBoom(knetid id, NetBody nb, ushort mask)
        {
            // Finds the blast a claim refers to, consuming a live mine first when the id names a
            // mine with no announced blast yet.
            Boom boom = FindBoom(id);

            SyncInfo si;
            MineScript mine;
            if (boom == null && id.id != 0 && NetObjectRegistry.TryGetSyncInfo(id, out si)
                && si.go != null && si.go.TryGetComponent<MineScript>(out mine) && !mine.exploded)
            {
                ConsumeMine(mine, id);
                // Looked up again in case consuming the mine announced a blast under the mine's
                // id.
                boom = FindBoom(id);
            }

            // A claim naming no known blast falls back to the newest open one.
            if (boom == null) boom = LatestBoom();
            if (boom == null) return false;
            // Each player is damaged at most once per blast.
            if (!boom.who.Add(nb.netId.id)) return false;

            // Caught by a blast with nothing named: every limb takes it.
            if (mask == 0)
            {
                int index = 0;
                foreach (Limb limb in nb.body.limbs)
                {
                    if (index > 15) break;
                    if (limb != null) mask |= (ushort)(1 << index);
                    index++;
                }
            }

            // The host applies the blast without push or ragdoll; the owner already handled those
            // locally.
            Each(nb.body, mask, limb => ApplyBoomLimb(limb, boom.param, false));
            Publish(nb);
            return true;
        }
    }
}
