/*
 * Multiplayer patches for CrystalEnemy: its body getter is redirected to a per-enemy
 * BodyGetterOverrider, Update is split into a host path and a client-only visual path, and
 * FixedUpdate runs only on the host. The getter postfix fills the overrider lazily, trying the
 * nearest body and then the local camera's body. On the host, the Update prefix installs a
 * BodyGetterUpdater once, whose condition is a ground linecast. Clients skip the original Update
 * and rebuild threat music, hum and aim streak from private fields read with Traverse, keeping
 * streak state per enemy in a static dictionary keyed by instance ID.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Unity.VisualScripting;
using UnityEngine;
using CasualtiesTogetherUtils;

namespace Together
{
    [HarmonyPatch(typeof(CrystalEnemy), nameof(CrystalEnemy.body), MethodType.Getter)]
    internal static class CrystalEnemy_get_body_MultiplayerPatch
    {
        /// <summary>
        /// Runs on every read of body while multiplayer is running, on host and clients alike.
        /// </summary>
        private static void Postfix(CrystalEnemy __instance, ref Body __result)
        {
            if (!Net.IsRunning) return;

            var getter = __instance.GetOrAddComponent<BodyGetterOverrider>();
            // The overrider keeps its target between reads; only a null target triggers
            // SetNearestBody, and if that finds nothing the local camera's body is used.
            if (getter.body == null)
            {
                getter.SetNearestBody();
                if (getter.body == null) getter.body = PlayerCamera.main.body;
            }
            __result = getter.body;
        }
    }

    [HarmonyPatch(typeof(CrystalEnemy), "Update")]
    internal static class CrystalEnemy_Update_MultiplayerPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, System.Reflection.Emit.ILGenerator generator, MethodBase __originalMethod)
        {
            return TranspilerHelpers.PatchShakers(BodyGetterOverrider.TranspileAll(instructions, generator, __originalMethod.DeclaringType), generator, __originalMethod);
        }

        // Clients skip the original Update and only drive the threat music, hum and aim streak locally.
        // The host attaches a BodyGetterUpdater with a 5s cooldown and a condition that checks the ground
        // between the target's lower torso and the enemy.
        private static readonly System.Collections.Generic.Dictionary<int, Streak> streaks = new System.Collections.Generic.Dictionary<int, Streak>();
        /// <summary>
        /// stuck holds the previous frame's stuck flag, aimed whether a line was drawn while
        /// unstuck, and from/to the last drawn line's endpoints.
        /// </summary>
        private struct Streak { public bool stuck; public bool aimed; public Vector3 from; public Vector3 to; }

        private static bool Prefix(CrystalEnemy __instance)
        {
            if (!Net.IsRunning) return true;

            if (Net.IsClient)
            {
                if (PlayerCamera.main != null && Util.TryGetLocalBody(out Body localBody))
                    if (Vector2.Distance(__instance.transform.position, localBody.transform.position) < 64f)
                    {
                        // These are the two theme values, 18 and 17, that the host postfix later
                        // clears.
                        PlayerCamera.main.currentThreatTheme = 18;
                        if (WorldGeneration.world != null && WorldGeneration.world.biomeOverride == WorldGeneration.OverrideSceneType.BiomeCave)
                            PlayerCamera.main.currentThreatTheme = 17;
                        PlayerCamera.main.threatMusicTime = 2;
                    }
                ClientHum(__instance);
                ClientStreak(__instance);
                // Returning false skips the original Update on clients; with FixedUpdate also
                // host-only, client enemies run no simulation of their own.
                return false;
            }

            // Added only once per enemy; later frames find the component and skip this block.
            if (__instance.GetComponent<BodyGetterUpdater>() == null)
            {
                var updater = __instance.AddComponent<BodyGetterUpdater>();
                updater.cooldown = 5f;
                // Returns false only for a close CrystalEnemy with no ground between its target
                // and itself; anything else, including objects without a CrystalEnemy, returns
                // true.
                updater.condition = g =>
                {
                    if (g.TryGetComponent<CrystalEnemy>(out var ce))
                    {
                        if (ce.close)
                        {
                            var closestPoints = new List<RaycastHit2D>();
                            // ce.body goes through the patched getter, so the line starts at the
                            // overrider's target.
                            int hits = Physics2D.Linecast(
                                ce.body.GetLowerTorso().transform.position,
                                ce.transform.position,
                                new ContactFilter2D { layerMask = LayerMask.GetMask("Ground") },
                                closestPoints);
                            if (hits > 0)
                            {
                                // Hits without a transform, on any body, or on the enemy itself
                                // are dropped so only terrain counts; e.g. two raw hits where one
                                // is a limb leave hits = 1 and the condition is true.
                                closestPoints.RemoveAll(x =>
                                    x.transform == null
                                    || Util.TryGetBodyFromObject(x.transform, out _)
                                    || ce.transform == x.transform);
                                hits = closestPoints.Count;
                            }
                            return hits > 0;
                        }
                        return true;
                    }
                    return true;
                };
            }
            return true;
        }

        private static void Postfix(CrystalEnemy __instance)
        {
            // Host only: when the local body is far away and the enemy targets a nearby remote body,
            // clear the crystal threat theme on the host.
            if (!Net.IsRunning || !Net.IsServer)
                return;
            if (PlayerCamera.main == null)
                return;
            if (!Util.TryGetLocalBody(out Body localBody))
                return;
            if (Vector2.Distance(__instance.transform.position, localBody.transform.position) < 64f)
                return;
            var bodyGetter = __instance.GetComponent<BodyGetterOverrider>();
            // GetComponent rather than GetOrAddComponent, so an enemy whose body was never read is
            // left alone.
            Body enemyBody = bodyGetter != null ? bodyGetter.body : null;
            if (enemyBody == null || Util.IsBodyLocal(enemyBody))
                return;
            if (Vector2.Distance(__instance.transform.position, enemyBody.transform.position) >= 64f)
                return;
            // Only the two crystal theme values are reset, so another threat theme already playing
            // on the host is untouched.
            if (PlayerCamera.main.currentThreatTheme == 18 || PlayerCamera.main.currentThreatTheme == 17)
            {
                PlayerCamera.main.currentThreatTheme = 0;
                PlayerCamera.main.threatMusicTime = 0;
            }
        }

        // Client-side hum: pitch/volume from speed, health and attack timer, looping playback.
        private static void ClientHum(CrystalEnemy enemy)
        {
            var trav = Traverse.Create(enemy);
            var source = trav.Field("source").GetValue<AudioSource>();
            var rb = trav.Field("rb").GetValue<Rigidbody2D>();
            var build = trav.Field("build").GetValue<BuildingEntity>();
            if (source == null || rb == null) return;

            bool stuck = trav.Field("stuck").GetValue<bool>();
            float timeBefore = trav.Field("timeBeforeAttack").GetValue<float>();
            // Health 450 gives 0, health 225 gives 0.5; without a BuildingEntity the ratio is 0.
            float healthRatio = build != null ? 1f - build.GetHealth() / 450f : 0f;
            // Nonzero only while timeBeforeAttack is negative and the enemy is not stuck, capped
            // at 1; e.g. -0.3 gives 0.3.
            float gotStuckClip = Mathf.Clamp01(-timeBefore) * (stuck ? 0 : 1);
            float speedPitch = rb.velocity.magnitude * 0.005f;
            // E.g. speed 40 gives speedPitch 0.2; at health 450 with no clip the pitch target is
            // 1.2 and the volume target 0.5.
            float wantedPitch = 1f + speedPitch + gotStuckClip + healthRatio;
            float wantedVol = Mathf.Clamp01(0.3f + speedPitch) + gotStuckClip;
            // Lerping by deltaTime*8 eases toward the targets each frame instead of jumping.
            source.pitch = Mathf.Lerp(source.pitch, wantedPitch, Time.deltaTime * 8);
            source.volume = Mathf.Lerp(source.volume, wantedVol, Time.deltaTime * 8);
            if (!source.isPlaying) { source.loop = true; source.Play(); }
        }

        // Purely visual aim streak drawn on each client from the enemy's line renderer, remembering the
        // last aim line per enemy so it stays in place once the enemy gets stuck.
        private static void ClientStreak(CrystalEnemy enemy)
        {
            var trav = Traverse.Create(enemy);
            var rend = trav.Field("rend").GetValue<LineRenderer>();
            var sprite = trav.Field("sprite").GetValue<SpriteRenderer>();
            if (rend == null || sprite == null) return;
            bool stuck = trav.Field("stuck").GetValue<bool>();
            float timeBefore = trav.Field("timeBeforeAttack").GetValue<float>();
            int id = enemy.GetInstanceID();
            // A missing entry starts as default: not stuck, not aimed, both points zero.
            if (!streaks.TryGetValue(id, out var s)) s = default;
            if (!stuck)
            {
                s.from = enemy.transform.position;
                // While aiming, the line ends at the first ground hit along transform.up within
                // 999 units, or at the 999-unit point when nothing is hit.
                if (timeBefore < 0)
                {
                    var hit = Physics2D.Raycast(enemy.transform.position,
                        enemy.transform.up, 999, LayerMask.GetMask("Ground"));
                    var to = hit.collider != null ? (Vector3)hit.point
                             : enemy.transform.position + enemy.transform.up * 999f;
                    rend.SetPosition(0, enemy.transform.position);
                    rend.SetPosition(1, to);
                    // The start colour fades in from clear to the sprite colour, reaching full
                    // colour once timeBefore reaches -0.5.
                    rend.startColor = Color.Lerp(Color.clear, sprite.color, -timeBefore * 2f);
                    rend.widthMultiplier = timeBefore * 2f;
                    s.aimed = true;
                    s.to = to;
                }
                else
                {
                    rend.endColor = Color.clear;
                    rend.startColor = Color.clear;
                    s.aimed = false;
                }
            }
            else
            {
                // On the first stuck frame the remembered aim line is drawn; if no aim was
                // recorded a line is cast from the stored start.
                if (!s.stuck)
                {
                    if (!s.aimed)
                    {
                        // Vector3.zero means no start was recorded, so the current position is
                        // used instead.
                        var from = s.from != Vector3.zero ? s.from : enemy.transform.position;
                        var hit = Physics2D.Raycast(from,
                            enemy.transform.up, 999, LayerMask.GetMask("Ground"));
                        s.from = from;
                        s.to = hit.collider != null ? (Vector3)hit.point : enemy.transform.position;
                    }
                    rend.SetPosition(0, s.from);
                    rend.SetPosition(1, s.to);
                    rend.endColor = sprite.color;
                    rend.startColor = Color.clear;
                }
                // Each stuck frame fades the end colour from the sprite colour to clear as
                // timeBefore runs from 0 to -1.
                rend.endColor = Color.Lerp(sprite.color, Color.clear, -timeBefore);
            }
            // Storing the flag lets the next call tell the first stuck frame apart from later
            // ones.
            s.stuck = stuck;
            streaks[id] = s;
            // Entries are never removed per enemy, so keep the table bounded.
            if (streaks.Count > 64) { streaks.Clear(); streaks[id] = s; }
        }
    }

    [HarmonyPatch(typeof(CrystalEnemy), "FixedUpdate")]
    internal static class CrystalEnemy_FixedUpdate_HostSim_MultiplayerPatch
    {
        // Host-only simulation under MP.
        private static bool Prefix()
        {
            // False only on a client, where FixedUpdate is skipped; outside multiplayer or on the
            // host the original runs.
            return !Net.IsRunning || Net.IsServer;
        }
    }
}
