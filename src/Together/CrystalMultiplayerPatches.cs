/*
 * Replaces the vanilla crystal effect setup in multiplayer with a Harmony prefix that rebuilds a
 * crystal's effects, colours, light, distortion and description from a synced TogetherCrystalProps
 * component, then marks the crystal as locally built. CrystalLocalFx keeps the body and crystal of
 * the trigger in progress in static fields. Begin is called before the trigger's feedback plays
 * and End after it. While the fields are set, callers can ask whether audio clips or flashes
 * belong to the local player and should be kept or suppressed.
 */
using HarmonyLib;
using Unity.VisualScripting;
using UnityEngine;
using System;
using System.Collections.Generic;
using CasualtiesTogetherUtils;

namespace Together {
[HarmonyPatch(typeof(CrystalBehaviour), "SetUpEffects")]
internal static class CrystalBehaviour_SetUpEffects_LocalAuth_MultiplayerPatch {
    // In multiplayer, crystals carrying a TogetherCrystalProps component rebuild their effect
    // scripts, colours and light from those synced properties instead of running vanilla startup.
    // Crystals without that component keep the vanilla startup.
    private static bool Prefix(CrystalBehaviour __instance) {
        // Returning true lets the original SetUpEffects run, so offline play and null instances
        // keep vanilla behaviour.
        if (!Net.IsRunning || __instance == null) {
            return true;
        }

        // crystal-prop-marker may already have created vanilla effect scripts for this object.
        // Do not destroy and rebuild those.
        if (CrystalLocalAuthority.FindComponentByTypeName(__instance.gameObject, "CrystalPropertiesMarker") != null) {
            return true;
        }

        TogetherCrystalProps props = __instance.GetComponent<TogetherCrystalProps>();
        if (props == null) {
            return true;
        }

        // Initialized makes setup run once per props component; a later call returns false,
        // skipping both vanilla and the rebuild.
        if (props.Initialized) {
            return false;
        }
        props.Initialized = true;

        List<CrystalEffect> effects;
        // Numeric ids take precedence; the CSV string is used only when the id array is null or
        // empty.
        if (props.EffectIds != null && props.EffectIds.Length > 0) {
            effects = CrystalLocalAuthority.CreateEffectsFromIds(props.EffectIds);
        } else {
            effects = CrystalLocalAuthority.CreateEffectsFromCsv(props.EffectsCsv);
        }
        CrystalLocalAuthority.AssignEffects(__instance, effects);

        // Each effect gets its crystal reference before Start is called.
        for (int i = 0; i < effects.Count; i++) {
            effects[i].crystal = __instance;
            effects[i].Start();

            // Only CrystalGravity entries use the multiplier, matched to effects by index.
            // Magnitudes of 0.1 or less are ignored, and any larger value is reduced to its sign:
            // -0.5 becomes -1, 2.3 becomes 1, and 0.05 leaves whatever Start set.
            if (props.EffectForceMults != null && i < props.EffectForceMults.Length && effects[i] is CrystalGravity && Mathf.Abs(props.EffectForceMults[i]) > 0.1f) {
                Traverse.Create(effects[i]).Field("forceMult").SetValue(props.EffectForceMults[i] >= 0f ? 1f : -1f);
            }
        }

        // ApplyingAuthority stays true only during these writes; the finally block resets it even
        // if an assignment throws.
        if (props.HasAuthoredColor) {
            CrystalAuthority.ApplyingAuthority = true;
            try {
                if (__instance.sprite != null) {
                    __instance.sprite.color = props.SpriteColor;
                }
                if (__instance.light != null) {
                    __instance.light.color = props.LightColor;
                    __instance.light.intensity = props.Intensity;
                    // Bit value 8 of Flags turns on volume intensity, so Flags 9 enables it and
                    // Flags 1 does not. Volume is written only when the bit is set.
                    __instance.light.volumeIntensityEnabled = (props.Flags & 8) != 0;
                    if (__instance.light.volumeIntensityEnabled) {
                        __instance.light.volumeIntensity = props.Volume;
                    }
                    __instance.light.falloffIntensity = props.Falloff;
                    // A radius of zero or less keeps the light's existing outer radius.
                    if (props.OuterRadius > 0f) {
                        __instance.light.pointLightOuterRadius = props.OuterRadius;
                    }
                }
            } finally {
                CrystalAuthority.ApplyingAuthority = false;
            }
        } else if (!String.IsNullOrEmpty(props.ColorR) || !String.IsNullOrEmpty(props.ColorG) || !String.IsNullOrEmpty(props.ColorB)) {
            Color c;
            if (TryParseRgb(props, out c)) {
                if (__instance.sprite != null) {
                    __instance.sprite.color = c;
                }
                if (__instance.light != null) {
                    __instance.light.color = c;
                }
            }
        }

        // The distortion child appears only with two or more effects, and its strength grows by
        // 0.015 per effect: three effects give 0.045.
        if (effects.Count > 1) {
            GameObject distort = Utils.Create("Special/CrystalDistort", __instance.transform);
            if (distort != null) {
                distort.transform.localPosition = Vector3.zero;
                distort.transform.localScale = Vector3.one;
                distort.transform.rotation = Quaternion.identity;
                SpriteRenderer distortRenderer = distort.GetComponent<SpriteRenderer>();
                if (distortRenderer != null && distortRenderer.material != null) {
                    distortRenderer.material.SetFloat("_DistortStrength", effects.Count * 0.015f);
                }
            }
        }

        if (effects.Count > 0 && WorldGeneration.world != null) {
            __instance.CheckCurrentChunk(WorldGeneration.world.GetClosestChunkScript(__instance.transform.position));
        }

        if (__instance.build != null && effects.Count > 0) {
            __instance.build.description = Locale.GetBuilding(__instance.build.id + "dsc");
            string key;
            // Five or more effects share the "crystaleffectmany" suffix. skipDescriptionSet keeps
            // this composed description.
            switch (effects.Count) {
                case 1: key = "crystaleffect1"; break;
                case 2: key = "crystaleffect2"; break;
                case 3: key = "crystaleffect3"; break;
                case 4: key = "crystaleffect4"; break;
                default: key = "crystaleffectmany"; break;
            }
            __instance.build.description = __instance.build.description + " " + Locale.GetOther(key);
            __instance.build.skipDescriptionSet = true;
        }

        // A crystal that ends up with no effects loses its UsableObject and its CrystalBehaviour.
        if (effects.Count == 0) {
            UsableObject us = __instance.GetComponent<UsableObject>();
            if (us != null) {
                UnityEngine.Object.Destroy(us);
            }
            UnityEngine.Object.Destroy(__instance);
        }

        // If the instance already compares as null, the props' GameObject is marked instead.
        CrystalLocalAuthority.MarkLocal(__instance != null ? __instance.gameObject : props.gameObject);

        return false;
    }

    /// <summary>
    /// A channel that fails to parse, including a null or empty string, falls back to 1. For
    /// example "0.5", "", "x" gives (0.5, 1, 1, 1).
    /// </summary>
    private static bool TryParseRgb(TogetherCrystalProps props, out Color color) {
        color = Color.white;
        float r;
        if (!Single.TryParse(props.ColorR, out r)) r = 1f;
        float g;
        if (!Single.TryParse(props.ColorG, out g)) g = 1f;
        float b;
        if (!Single.TryParse(props.ColorB, out b)) b = 1f;
        color = new Color(r, g, b, 1f);
        return true;
    }
}

// Tracks the body that triggered a crystal so that effect feedback can be limited to the
// local player.
public static class CrystalLocalFx {
    public static Body TriggerBody;
    public static CrystalBehaviour Crystal;

    /// <summary>
    /// Lookup uses the HashSet's default comparer, so clip names must match exactly, including
    /// case.
    /// </summary>
    public static bool IsTriggerFeedbackClip(string clip) {
        return clip != null && TriggerFeedbackClips.Contains(clip);
    }

    private static readonly System.Collections.Generic.HashSet<string> TriggerFeedbackClips =
        new System.Collections.Generic.HashSet<string> {
            "observerlaugh",
            "crystalheal",
            "crystalemp",
            "crystalenemylaugh",
            "crystaltick",
            "Scald",
            "zap"
        };

    // Frame (two frames after a trigger) at which a crystal flash is allowed for the local
    // player's body or blocked for any other body.
    internal static int AllowFlashFrame = -1;
    internal static int BlockFlashFrame = -1;

    /// <summary>
    /// Stores the pair for later queries and puts the body on a BodyGetterOverrider, adding one if
    /// needed. In a network session it stamps a frame two ahead: at frameCount 100, frame 102 goes
    /// to AllowFlashFrame for the main camera's body, or to BlockFlashFrame for any other body.
    /// </summary>
    public static void Begin(Body body, CrystalBehaviour crystal) {
        TriggerBody = body;
        Crystal = crystal;
        if (crystal != null && body != null) {
            crystal.GetOrAddComponent<BodyGetterOverrider>().body = body;
        }
        if (Net.IsRunning && body != null) {
            int frame = Time.frameCount + 2;
            if (PlayerCamera.main != null && body == PlayerCamera.main.body) {
                AllowFlashFrame = frame;
            } else {
                BlockFlashFrame = frame;
            }
        }
    }

    /// <summary>
    /// Clears only the static references; the overrider component and both flash frames keep their
    /// values.
    /// </summary>
    public static void End() {
        TriggerBody = null;
        Crystal = null;
    }

    // True only when the active body refers to a player/entity controlled by this local client.
    public static bool IsLocalTrigger() {
        return TriggerBody != null && Util.IsBodyLocal(TriggerBody);
    }

    /// <summary>
    /// Returns false offline. Otherwise TriggerBody decides when set. Without it, the body left on
    /// the crystal's overrider by Begin decides, and if neither is available nothing is suppressed.
    /// </summary>
    public static bool SuppressNonLocalFeedback() {
        if (!Net.IsRunning) {
            return false;
        }
        if (TriggerBody != null) {
            return !Util.IsBodyLocal(TriggerBody);
        }
        BodyGetterOverrider overrider;
        return Crystal != null &&
            Crystal.TryGetComponent<BodyGetterOverrider>(out overrider) &&
            overrider.body != null &&
            !Util.IsBodyLocal(overrider.body);
    }
}
}
