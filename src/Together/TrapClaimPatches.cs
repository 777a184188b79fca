/*
 * When networking runs, these Harmony patches decide which machine handles a trap touching a body:
 * the machine that owns the body does, and trap code on other machines skips that body. Local hits
 * on glass and spikes are passed to TrapClaim. The host reports when a mine is about to blow, and
 * hides remote bodies from its own blasts so that their owners can apply the blast and claim it.
 * Clients create no glass shards and do not run the gunmine check.
 */
using CasualtiesTogetherUtils;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together {
    [HarmonyPatch(typeof(GroundGlass), "OnCollisionEnter2D")]
    internal static class GroundGlass_OnCollision_TrapClaim {
        private static bool Prefix(GroundGlass __instance, Collision2D collision) {
            if (!Net.IsRunning) return true;
            // While networked, the original glass collision never runs, and a collider without a
            // Body is dropped.
            if (collision == null || collision.gameObject == null || !collision.gameObject.TryGetComponent<Body>(out var body)) return false;
            if (!body.IsBodyLocal()) {
                // Only the host reports remote bodies, and only when the body is above the glass.
                if (Net.IsServer && __instance.transform.position.y < body.transform.position.y) TrapClaim.GlassHostSawRemote(__instance);
                return false;
            }
            TrapClaim.GlassHitLocal(__instance, body);
            return false;
        }
    }
    [HarmonyPatch(typeof(Utils), "Create", typeof(string), typeof(Vector2), typeof(float))]
    internal static class Utils_Create_NoClientGlass {
        private static bool Prefix(string id, ref GameObject __result) {
            // Skipping the original makes the caller get null, so callers on clients must cope
            // with a missing shards object.
            if (!Net.IsClient || id != "glassshards") return true;
            __result = null;
            return false;
        }
    }
    [HarmonyPatch(typeof(Utils), "Create", typeof(string), typeof(Transform))]
    internal static class Utils_CreateParent_NoClientGlass {
        private static bool Prefix(string id, ref GameObject __result) {
            if (!Net.IsClient || id != "glassshards") return true;
            __result = null;
            return false;
        }
    }
    internal sealed class GlassSpent : MonoBehaviour {

    }
    [HarmonyPatch(typeof(SpikeStabberScript), "OnTriggerEnter2D")]
    internal static class SpikeStabberScript_OnTrigger_TrapClaim {
        /// <summary>
        /// __state keeps whether the spike was already active before this trigger, so the Postfix
        /// claims only when the spike was not active beforehand.
        /// </summary>
        private static bool Prefix(SpikeStabberScript __instance, Collider2D collision, ref bool __state) {
            __state = __instance.activated;
            return !TrapClaim.SkipRemote(collision);
        }
        /// <summary>
        /// Harmony runs this even when the Prefix skipped the original, and IsLocal then filters
        /// out remote colliders.
        /// </summary>
        private static void Postfix(SpikeStabberScript __instance, Collider2D collision, bool __state) {
            if (!Net.IsRunning || __state) return;
            if (!TrapClaim.IsLocal(collision, out Body body)) return;
            TrapClaim.SpikeNow(__instance, collision, body);
        }
    }
    [HarmonyPatch(typeof(CoilScript), "OnCollisionEnter2D")]
    internal static class CoilScript_OnCollision_TrapClaim {
        private static bool Prefix(CoilScript __instance, Collision2D collision) {
            // While the coil is cooling down, the original runs for any body, local or remote.
            if (__instance.cooldown > 0f) return true;
            return !TrapClaim.SkipRemote(collision.collider);
        }
    }
    [HarmonyPatch(typeof(MineScript), "Update")]
    internal static class MineScript_Update_TrapClaim {
        private static void Prefix(MineScript __instance) {
            if (Net.IsClient) TrapClaim.TickMine(__instance);
            if (!Net.IsServer || !__instance.pressed || __instance.exploded) return;
            // This looks ahead one frame: with timeSincePressed 0.79 and deltaTime 0.02, the sum
            // of 0.81 passes 0.8. The mine's syncId is then held in pendingBoom during this
            // Update, and the Postfix clears it.
            if (__instance.timeSincePressed + Time.deltaTime <= 0.8f) return;
            if (NetObjectRegistry.TryGetSyncInfo(__instance, out var info)) TrapClaim.pendingBoom = info.syncId;
        }
        private static void Postfix() {
            TrapClaim.ClearPending();
        }
        [ClientReceiver(NetmsgId.CLIENT_MineStepped)]
        private static void Client_MineStepped(knetid _, NetDataReader reader) {
            // The host names the mine by where it lies, so the nearest copy here shows pressed.
            reader.Get(out Vector2 pos);
            MineScript mine = null;
            // All mines are scanned for the smallest squared distance, with no limit, so some mine
            // is always picked if any exist.
            foreach (MineScript m in UnityEngine.Object.FindObjectsOfType<MineScript>())
                if (mine == null || ((Vector2)m.transform.position - pos).sqrMagnitude < ((Vector2)mine.transform.position - pos).sqrMagnitude) mine = m;
            if (mine == null) return;
            // The pressed state, sound and sprite change only here; this handler does not start a
            // fuse or an explosion.
            mine.pressed = true;
            Sound.Play("mine", mine.transform.position);
            if (mine.TryGetComponent<SpriteRenderer>(out var sr)) sr.sprite = mine.pressedSprite;
        }
    }
    [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.CreateExplosion))]
    internal static class WorldGeneration_CreateExplosion_TrapClaim {
        private static void Prefix(ExplosionParams param) {
            // The host's blast is announced first, and remote bodies sit it out: their owners apply it and claim.
            if (!Net.IsServer) return;
            // The order matters: the blast is announced, then remote bodies are hidden. The
            // Postfix shows them again before it publishes the bodies the host hit.
            TrapClaim.HostBoom(param);
            TrapClaim.HideRemoteBodies();
        }
        private static void Postfix(ExplosionParams param) {
            if (!Net.IsServer) return;
            TrapClaim.ShowRemoteBodies();
            TrapClaim.PublishLocals(param);
        }
        [ClientReceiver(NetmsgId.CreateExplosionEffect)]
        private static void Client_CreateExplosionEffect(knetid _, NetDataReader reader) {
            // A message that ReadBoom rejects is ignored.
            if (TrapClaim.ReadBoom(reader, out var id, out var param)) TrapClaim.ClientSawBoom(id, param);
        }
    }
    [HarmonyPatch(typeof(GunmineScript), "OnWillRenderObject")]
    internal static class GunmineScript_OnWillRender_TrapClaim {
        private static bool Prefix(GunmineScript __instance) {
            if (!Net.IsRunning) return true;
            if (Net.IsClient) return false;
            if (__instance.cooldown > 0f) return true;
            // The ray goes one unit along the gunmine's up direction and hits only Body and Limb
            // layers.
            RaycastHit2D box = Physics2D.Raycast(__instance.transform.position, __instance.transform.up, 1f, LayerMask.GetMask(new string[] {
                    "Body",
                    "Limb"
            }));
            if (!box) return true;
            if (!Util.TryGetBodyFromObject(box.collider, out Body body)) return true;
            // Non-bodies and host-owned bodies go to the original firing code.
            if (body == null || body.IsBodyLocal()) return true;
            // For a remote body the host only counts down and plays the reload sound, skipping the
            // shot. Cooldown is at or below zero here, so the check below passes and the sound
            // plays once while didReload stays true.
            __instance.cooldown -= Time.deltaTime;
            if (__instance.cooldown < 1f && !__instance.didReload) {
                __instance.didReload = true;
                Sound.Play("reload", __instance.transform.position, false, true, null, 1f, 1f, false, false);
            }
            return false;
        }
    }
}
