using System;
using System.Collections.Generic;
using HarmonyLib;
using Unity.VisualScripting;
using UnityEngine;
using CasualtiesTogetherUtils;

namespace Together
{
    // Crystals are ecosystem objects, not normal player-owned FSL entities. The host owns the actual
    // simulation/effect list, while clients keep a render-only replica plus per-crystal effects.
    // This lets everyone see abilities without running duplicate host simulations.
    [HarmonyPatch(typeof(CrystalBehaviour), "SetColor")]
    internal static class CrystalBehaviour_SetColor_Exact_MultiplayerPatch
    {
        /// <summary>
        /// Host authority is only honoured while the network runs; offline the original always
        /// runs.
        /// </summary>
        private static bool Prefix(CrystalBehaviour __instance, Color clr)
        {
            // On a client (or while host authority is being applied) only the sprite and light colours are
            // assigned; the rest of the original SetColor is skipped.
            if (!Net.IsRunning) return true;

            if (Net.IsClient || CrystalAuthority.ApplyingAuthority)
            {
                if (__instance.sprite != null)
                    __instance.sprite.color = clr;
                if (__instance.light != null)
                    __instance.light.color = clr;
                return false;
            }

            return true;
        }
    }

    // CrystalBehaviour.GenerationFinished. Multiplayer clients never run the original; crystal stubs are
    // skipped outright and crystals with no ground beneath them are destroyed.
    [HarmonyPatch(typeof(CrystalBehaviour), "GenerationFinished")]
    internal static class CrystalBehaviour_GenerationFinished_MultiplayerPatch
    {
        private static bool Prefix(CrystalBehaviour __instance, ref GameObject __state)
        {
            // Captured before any early return so the Postfix always receives the GameObject,
            // including on the host, where the Postfix needs it to mark and capture the crystal.
            __state = __instance != null ? __instance.gameObject : null;
            if (!Net.IsRunning || !Net.IsClient) return true;
            if (CrystalAuthority.ClientGenThrottle.IsCrystalStub(__instance)) return false;

            // Samples the block two units below the crystal along its own up axis. For example, a
            // crystal at (10, 5) with up (0, 1) checks (10, 3).
            if (WorldGeneration.world != null
                && WorldGeneration.world.GetBlock(
                       (Vector2)__instance.transform.position - (Vector2)__instance.transform.up * 2f) == 0)
            {
                UnityEngine.Object.Destroy(__instance.gameObject);
                // Destroy only takes effect at the end of the frame, so the collider is disabled
                // now to stop contacts in the meantime.
                Collider2D col = __instance.GetComponent<Collider2D>();
                if (col != null) col.enabled = false;
                return false;
            }
            // A client returns false even when there is ground, so the original never runs there.
            return false;
        }

        private static void Postfix(CrystalBehaviour __instance, GameObject __state)
        {
            // Harmony runs this Postfix even when the Prefix skipped the original. Stubs are
            // excluded so they never get an effects list.
            if (Net.IsRunning && Net.IsClient && __instance != null
                && !CrystalAuthority.ClientGenThrottle.IsCrystalStub(__instance))
                CrystalAuthority.EnsureClientEffectsList(__instance);

            if (!Net.IsRunning || !Net.IsServer || __state == null) return;
            CrystalAuthority.MarkGenerationDone(__state);
            CrystalAuthority.HostCapture(__state);
            // The host's authoritative bag is available right after generation; broadcast it so peers
            // that do not have the object yet can apply it once it arrives.
            CrystalLocalAuthority.HostCaptureAndBroadcastBag(__state, null);
        }
    }

    // On multiplayer clients the original crystal created by Utils.Create during generation may be
    // skipped; placed crystals are represented by sync stubs.
    [HarmonyPatch(typeof(Utils), "Create", new Type[] { typeof(string), typeof(Vector2), typeof(float) })]
    internal static class Utils_Create_SkipClientCrystalDuringGen_MultiplayerPatch
    {
        private static bool Prefix(string id, ref GameObject __result)
        {
            // Returning false skips Utils.Create and keeps the __result that TrySkipCrystalCreate
            // wrote.
            return !CrystalAuthority.ClientGenThrottle.TrySkipCrystalCreate(id, ref __result);
        }
    }

    // Multiplayer clients can receive a render stub before the host bag.
    // Making an empty stub examineable lets the original hover/use path fire OnUse without effects, so
    // the hover is cleared at the hover boundary unless the crystal is under local authority.
    [HarmonyPatch(typeof(PlayerCamera), "HandleBuildingHover")]
    internal static class Crystal_HandleBuildingHover_ExamineGate_MultiplayerPatch
    {
        private static void Postfix(BuildingEntity build, ref UsableObject usableObject)
        {
            // Buildings without a CrystalBehaviour keep whatever hover the original chose.
            if (!Net.IsRunning || !build.TryGetComponent<CrystalBehaviour>(out var crystal)) return;
            List<CrystalEffect> fx = CrystalAuthority.GetEffects(crystal);
            if (fx == null || fx.Count == 0)
            {
                if (!CrystalLocalAuthority.IsLocalAuth(build.gameObject))
                {
                    usableObject = null; // stub empty until host bag or a local import/self-reclaim lands
                    if (PlayerCamera.main != null)
                    {
                        var cursorTraverse = Traverse.Create(PlayerCamera.main).Field("cursor");
                        if (cursorTraverse.GetValue<int>() == 4) cursorTraverse.SetValue(2);
                    }
                }
                return;
            }
            // Once effects exist, the crystal's own UsableObject is re-enabled and becomes the
            // hover target, replacing what the original picked.
            if (build.TryGetComponent<UsableObject>(out var usable) && usable != null)
            {
                usable.enabled = true;
                usableObject = usable;
            }
        }
    }

    // SyncInfo.CreateObject on a client: while the world is generating, creation goes through the load
    // step limiter; otherwise crystal-like resource ids consume the client create budget.
    // After creation, crystals either discard the replica, apply a cached bag, or request the host bag.
    [HarmonyPatch(typeof(SyncInfo), "CreateObject")]
    internal static class SyncInfo_CreateObject_CrystalAuthority_MultiplayerPatch
    {
        /// <summary>
        /// Set in Prefix and read in the Postfix of the same call. Being static, it only holds the
        /// most recent call's value.
        /// </summary>
        private static bool _meshAlreadyThere;

        private static bool Prefix(SyncInfo __instance, ref bool __result)
        {
            _meshAlreadyThere =
                __instance != null
                && __instance.go != null;
            if (!Net.IsRunning || !Net.IsClient || __instance == null) return true;
            // The object already exists, so no budget is consumed and the Postfix skips crystal
            // handling.
            if (_meshAlreadyThere) return true;

            if (SharedMain.LocalWorldIsGenerating || Util.IsGeneratingWorld())
            {
                // During generation every object goes through the limiter, not just crystals. A
                // false __result reports that creation did not happen.
                if (!CrystalAuthority.LoadStep.TryAllowCreate())
                {
                    __result = false;
                    return false;
                }
                return true;
            }

            // Only crystal-like ids consume the client create budget; unknown ids run the original.
            string resourceName = null;
            // If reading the id throws, the original runs without touching the budget.
            try { resourceName = __instance.resourceId.Value; }
            catch { return true; }

            if (CrystalAuthority.LooksLikeCrystalId(resourceName))
            {
                if (!CrystalAuthority.SyncBudget.TryConsumeClientCreate())
                {
                    __result = false;
                    return false;
                }
                return true;
            }

            return true;
        }

        private static void Postfix(SyncInfo __instance, bool __result)
        {
            if (_meshAlreadyThere) return;
            if (!__result || !Net.IsRunning || !Net.IsClient || __instance == null) return;
            if (__instance.go == null) return;

            bool isCrystal = __instance.go.TryGetComponent<CrystalBehaviour>(out _)
                || CrystalAuthority.LooksLikeCrystal(__instance.go);
            if (isCrystal)
            {
                // Each step returns on success, so a replica gets at most one of: discard, cached
                // bag, host request.
                if (CrystalLocalAuthority.TryDiscardReplica(__instance)) return;
                if (CrystalLocalAuthority.TryApplyCachedBag(__instance)) return;
                CrystalAuthority.ClientTryApplyOrRequest(__instance);
            }
        }
    }

    // ----- Touch authority for effects -----
    [HarmonyPatch(typeof(CrystalBehaviour), "OnCollisionEnter2D")]
    internal static class CrystalBehaviour_OnCollisionEnter2D_MultiplayerPatch
    {
        /// <summary>
        /// Under multiplayer the original handler never runs; effects run only from here.
        /// </summary>
        private static bool Prefix(CrystalBehaviour __instance, Collision2D collision)
        {
            if (!Net.IsRunning) return true;
            // Effects only run once the local world is generated and the crystal is in simulation range;
            // the touching body is stored for the effects to read.
            if (SharedMain.LocalWorldIsGenerated && SharedMain.WorldInSimRange(__instance.transform.position))
            {
                var compHolder = __instance.GetOrAddComponent<BodyGetterOverrider>();
                var dataHolder = __instance.GetOrAddComponent<AnyDataContainerComponent>();

                bool isBody = Util.TryGetBodyFromObject(collision.gameObject, out var body);
                if (isBody)
                    compHolder.body = body;
                else
                {
                    // Cleared so that Begin and the effects see null when the touching object is
                    // not a body.
                    body = null;
                    compHolder.body = null;
                }
                // Stored before the effects run so that Touched can read the collision and whether
                // it came from a body.
                dataHolder["CrystalCollision"] = collision;
                dataHolder["CrystalCollisionIsBody"] = isBody;

                CrystalLocalFx.Begin(body, __instance);
                // The finally guarantees End runs even if an effect throws, so one touch's context
                // cannot leak into later calls.
                try
                {
                    foreach (var effect in __instance.effects)
                        effect.Touched(collision.gameObject);
                }
                finally
                {
                    CrystalLocalFx.End();
                }
            }
            // Before generation, or out of sim range, the touch is dropped entirely.
            return false;
        }
    }

    /// <summary>
    /// Same flow as the collision patch, with the body taken from the last attacker recorded by
    /// Body_Attack_CantHitPatch.
    /// </summary>
    [HarmonyPatch(typeof(CrystalBehaviour), "BuildingHit")]
    internal static class CrystalBehaviour_BuildingHit_MultiplayerPatch
    {
        private static bool Prefix(CrystalBehaviour __instance, AttackInfo atk)
        {
            if (!Net.IsRunning) return true;
            if (SharedMain.LocalWorldIsGenerated && SharedMain.WorldInSimRange(__instance.transform.position))
            {
                var compHolder = __instance.GetOrAddComponent<BodyGetterOverrider>();
                var attacker = Body_Attack_CantHitPatch.LastAttacker;
                if (attacker != null)
                {
                    compHolder.body = attacker;
                    __instance.GetOrAddComponent<AnyDataContainerComponent>()["CrystalBuildingHitAttacker"] = attacker;
                }
                else
                    compHolder.body = null;
                __instance.GetOrAddComponent<AnyDataContainerComponent>()["CrystalBuildingHitAtk"] = atk;

                CrystalLocalFx.Begin(attacker, __instance);
                try
                {
                    foreach (var effect in __instance.effects)
                        effect.Hit(atk);
                }
                finally
                {
                    CrystalLocalFx.End();
                }
            }
            return false;
        }
    }

    // CrystalBehaviour.OnUse is the examine path (player hovers + presses Use). Under multiplayer it is
    // gated on the synced effects; crystals with an empty bag do nothing.
    [HarmonyPatch(typeof(CrystalBehaviour), "OnUse")]
    internal static class CrystalBehaviour_OnUse_MultiplayerPatch
    {
        private static bool Prefix(CrystalBehaviour __instance)
        {
            if (!Net.IsRunning) return true;

            // Under MP we gate on the synced effects presence.
            var fx = CrystalAuthority.GetEffects(__instance);
            // A missing or empty bag makes examine a no-op, so nothing is appended.
            if (fx == null || fx.Count == 0) return false;

            // Only one description update per crystal instance on this client.
            if (!__instance.GetOrAddComponent<AnyDataContainerComponent>().WasntTouched("CrystalExaminedLocal"))
                return false;

            // Append the property list once, then remove the UsableObject.
            __instance.build.description += "\n\n" + (fx.Count == 1 ? Locale.GetBuilding("crystalproperty") : Locale.GetBuilding("crystalproperties"));
            // The locale key is the effect's type name in lower case; for example, CrystalEMP
            // looks up "crystalemp".
            var usableActivationNames = new List<string>();
            for (int i = 0; i < fx.Count; i++)
                usableActivationNames.Add(Locale.GetBuilding(fx[i].GetType().Name.ToLower()));
            __instance.build.description += string.Join(", ", usableActivationNames);

            // Removing the UsableObject stops further examines. The removal lands at the end of
            // the frame.
            if (__instance.TryGetComponent(out UsableObject us))
                UnityEngine.Object.Destroy(us);

            return false;
        }
    }

    internal static class CrystalMpGates
    {
        /// <summary>
        /// Offline this is always true. Under multiplayer it is true only on the host, for an
        /// effect with a crystal, once the world is generated and the crystal is in sim range.
        /// </summary>
        internal static bool HostSimOnly(CrystalEffect effect)
        {
            if (!Net.IsRunning) return true;
            if (!Net.IsServer) return false;
            if (effect == null || effect.crystal == null) return false;
            return SharedMain.LocalWorldIsGenerated && SharedMain.WorldInSimRange(effect.crystal.transform.position);
        }

        /// <summary>
        /// Reads the private "activated" field by reflection; an effect without that field counts
        /// as not activated.
        /// </summary>
        internal static bool IsActivated(CrystalEffect effect)
        {
            if (effect == null) return false;
            var trav = Traverse.Create(effect).Field("activated");
            return trav.FieldExists() && trav.GetValue<bool>();
        }

        /// <summary>
        /// Does nothing if the effect has no "activated" field.
        /// </summary>
        internal static void MarkActivated(CrystalEffect effect)
        {
            if (effect == null) return;
            var trav = Traverse.Create(effect).Field("activated");
            if (trav.FieldExists()) trav.SetValue(true);
        }

        /// <summary>One-shot crystal effects: skip if already activated.</summary>
        internal static bool SkipOneShotFx(CrystalEffect effect) => IsActivated(effect);
    }

    internal static class CrystalDelayedFx
    {
        /// <summary>
        /// Instance ids of crystals whose arm has already been broadcast; only ClearArmBroadcasts
        /// empties it.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> _armBroadcast = new System.Collections.Generic.HashSet<int>();

        /// <summary>Starts an unstable crystal's fuse timer, optionally playing the tick sound.</summary>
        internal static void OnUnstableArmed(CrystalUnstable unstable, bool playTick)
        {
            if (unstable == null || unstable.crystal == null) return;
            var tr = Traverse.Create(unstable);
            var origPos = tr.Field("origPos");
            // An origPos within 0.01 units of the origin is treated as unset. For example, (0.005,
            // 0.005) has sqrMagnitude 0.00005 and gets replaced.
            if (origPos.FieldExists() && origPos.GetValue<Vector2>().sqrMagnitude < 0.0001f)
                origPos.SetValue((Vector2)unstable.crystal.transform.position);
            var timer = tr.Field("timerStarted");
            if (timer.FieldExists()) timer.SetValue(true);
            if (playTick)
                Sound.Play("crystaltick", unstable.crystal.transform.position, true, false, unstable.crystal.transform, 1f, 1f, false, false);
        }

        internal static void ClearArmBroadcasts() => _armBroadcast.Clear();

        /// <summary>Host snapshot when the fuse arms so clients see the tick + visual timer.</summary>
        internal static void HostBroadcastUnstableArm(CrystalUnstable unstable)
        {
            if (!Net.IsServer || unstable == null || unstable.crystal == null) return;
            var timer = Traverse.Create(unstable).Field("timerStarted");
            // Only a fuse that is already armed gets broadcast.
            if (!timer.FieldExists() || !timer.GetValue<bool>()) return;
            // HashSet.Add returns false for a repeat, so each crystal broadcasts its arm at most
            // once until cleared.
            if (!_armBroadcast.Add(unstable.crystal.GetInstanceID())) return;
            CrystalAuthority.HostCaptureAndBroadcast(unstable.crystal.gameObject);
        }
    }
}
