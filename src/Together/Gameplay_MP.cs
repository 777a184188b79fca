/*
 * Adapts world objects to multiplayer. Oil pumps pass a readiness check, then run only inside
 * simulated chunks, except the server's lifepod pump. Geysers also run only inside simulated
 * chunks. The Elder Thornback's fear and relief effects are applied to non-local bodies, and the
 * cave tick sound is forced when its spawner activates. While the network runs, the CoUtils
 * instance getter returns an override selected around stimulant steps and timed operations, or
 * else one shared local instance. Selection and deselection must bracket the code that reads the
 * instance.
 */
using CasualtiesTogetherUtils;
using System;
using HarmonyLib;
using UnityEngine;
using Unity.VisualScripting;

namespace Together;

[HarmonyPatch(typeof(OilPipeScript), "Start")]
static class OilPipeScript_Start_MultiplayerPatch
{
    static void Postfix(OilPipeScript __instance)
    {
        // Sets lastOilTime 1 to 30 seconds past the current time, so pumps started together get
        // different values.
        __instance.lastOilTime = Time.time + UnityEngine.Random.Range(1f, 30f);
        // Multiplies coolTime by the player count plus 0.5. With 3 players the multiplier is 3.5.
        // With none it is 1.5, because Max raises the count to at least 1.
        __instance.coolTime *= Mathf.Max(1, ScavPlayer.ClientIdToPlayerDict.Count) + 0.5f;
    }
}

[HarmonyPatch(typeof(OilPipeScript), "Update")]
static class OilPipeScript_Update_MultiplayerPatch
{
    /// <summary>
    /// Returning false skips the original Update for that frame, and the readiness check applies
    /// even offline.
    /// </summary>
    static bool Prefix(OilPipeScript __instance)
    {
        // Safety gate
        if (!PumpReady(__instance))
            return false;

        // Standard loop applies only locally
        if (!Net.IsRunning)
            return true;

        // Server always runs the lifepod pump
        if (Net.IsServer && __instance.TryGetComponent<BuildingEntity>(out var entity) && entity.id == "lifepodpump")
        {
            return true;
        }

        // Other pumps only tick inside simulated chunks
        return SharedMain.PositionIsInSimulatedChunk(__instance.transform.position);
    }

    /// <summary>
    /// True only when the world exists and is not generating, the fluid array exists, and the
    /// pipe's block position lies inside both of its dimensions.
    /// </summary>
    static bool PumpReady(OilPipeScript pipe)
    {
        if (pipe == null)
            return false;

        var worldGeneration = WorldGeneration.world;
        if (worldGeneration == null || !worldGeneration.worldExists || worldGeneration.generatingWorld)
            return false;

        var fluidManager = FluidManager.main;
        if (fluidManager == null || fluidManager.fluid == null)
            return false;

        Vector2Int blockPos = worldGeneration.WorldToBlockPos(pipe.transform.position);
        int fluidWidth = fluidManager.fluid.GetLength(0);
        int fluidHeight = fluidManager.fluid.GetLength(1);

        // Example: with a 100 by 50 array, block (99, 49) passes, while (100, 0) and (-1, 5) fail.
        return blockPos.x >= 0 && blockPos.y >= 0 && blockPos.x < fluidWidth && blockPos.y < fluidHeight;
    }
}

[HarmonyPatch(typeof(GeyserScript), "OnTriggerEnter2D")]
static class GeyserScript_OnTriggerEnter2D_MultiplayerPatch
{
    /// <summary>
    /// Online, the original handler never runs. TryRumble is called directly, only for dynamic
    /// rigidbodies and only inside a simulated chunk.
    /// </summary>
    static bool Prefix(GeyserScript __instance, Collider2D collision)
    {
        // Local play skips extra checks and simulates normally
        if (!Net.IsRunning)
            return true;

        // Require Dynamic body
        var otherRB = collision.attachedRigidbody;
        // Colliders with no rigidbody, or with a kinematic or static one, are ignored.
        if (otherRB == null || otherRB.bodyType != RigidbodyType2D.Dynamic)
            return false;

        // Trigger logic only inside an active simulation chunk
        if (SharedMain.PositionIsInSimulatedChunk(__instance.transform.position) == false)
            return false;

        __instance.TryRumble();
        return false;
    }
}

[HarmonyPatch(typeof(GeyserScript), "Update")]
static class GeyserScript_Update_MultiplayerPatch
{
    static bool Prefix(GeyserScript __instance)
    {
        if (!Net.IsRunning)
            return true;

        return SharedMain.PositionIsInSimulatedChunk(__instance.transform.position);
    }
}

[HarmonyPatch(typeof(ElderThornbackBehaviour), "Update")]
static class ElderThornbackBehaviour_Update_MultiplayerPatch
{
    /// <summary>
    /// The static constructor registers the Elder type with ChunkSleep once, when this patch class
    /// is first initialized.
    /// </summary>
    static ElderThornbackBehaviour_Update_MultiplayerPatch()
    {
        // Exempt from chunk sleep
        ChunkSleep.Ignore(typeof(ElderThornbackBehaviour));
    }
    
    /// <summary>
    /// The outer radius of 2.25 times maxDistance sets adrenaline to 100 and horror to at least 50.
    /// Bodies also within maxDistance are then processed by the second loop, which overwrites
    /// adrenaline with 50 and horror with 100.
    /// </summary>
    static bool Prefix(ElderThornbackBehaviour __instance)
    {
        if (!Net.IsRunning)
            return true;

        // Wide-area panic effects for every non-local body near the Elder
        foreach (NetBody n in NetBody.GetBodiesInRadius(__instance.transform.position, ElderThornbackBehaviour.maxDistance * 2.25f))
        {
            if (n.IsBodyLocal()) continue;
            Body body = n.body;
            body.adrenaline = 100f;
            if (body.horrifiedLevel < 50f)
                body.horrifiedLevel = 50f;
            if (body.sleeping)
                body.energy = Mathf.Max(body.energy, 10f);
        }

        // Close-range stress for the affected body
        foreach (NetBody n in NetBody.GetBodiesInRadius(__instance.transform.position, ElderThornbackBehaviour.maxDistance))
        {
            if (n.IsBodyLocal()) continue;
            Body body = n.body;
            if (__instance.stage != 0)
                body.focusedLevel = 100f;
            // Stamina rises by one on every Update while the body stays in range, so the total
            // depends on frame count.
            body.stamina++;
            body.energy = Mathf.Max(body.energy, 15f);
            if (body.sleeping)
                body.sleeping = false;
            body.adrenaline = 50f;
            body.horrifiedLevel = 100f;
        }

        return true;
    }
}

[HarmonyPatch(typeof(ElderThornbackBehaviour), "OnDestroy")]
static class ElderThornbackBehaviour_OnDestroy_MultiplayerPatch
{
    /// <summary>
    /// Without a build, the original OnDestroy is skipped even offline.
    /// </summary>
    static bool Prefix(ElderThornbackBehaviour __instance)
    {
        // Skip entirely when no building is attached
        if (__instance.build == null)
            return false;

        // Offline play runs the original only
        if (!Net.IsRunning)
            return true;
        
        // Apply aftermath only if the Elder truly died from damage
        if (BuildingEntityGetters.GetHealth(__instance.build) <= 0f)
        {
            // Only when the building's health is at or below zero do nearby non-local bodies get
            // their horror cleared, happiness raised by 40 and caffeinated raised by 600.
            foreach (NetBody n in NetBody.GetBodiesInRadius(__instance.transform.position, ElderThornbackBehaviour.maxDistance))
            {
                if (n.IsBodyLocal()) continue;
                Body body = n.body;
                body.horrifiedLevel = 0f;
                body.happiness += 40f;
                body.caffeinated += 600f;
            }
        }

        return true;
    }
}

[HarmonyPatch(typeof(CaveTickSpawner), "OnTriggerEnter2D")]
static class CaveTickSpawner_SoundPatch
{
	static void Prefix(CaveTickSpawner __instance, Collider2D other, ref bool __state)
	{
		// __state records whether the spawner had already started before the original handler ran.
		__state = __instance.started;
	}

	/// <summary>
	/// Forces tick sound playback on the transition of <see cref="CaveTickSpawner.started"/>
	/// from false to true.
	/// </summary>
	static void Postfix(CaveTickSpawner __instance, Collider2D other, ref bool __state)
	{
		// We allow the sound to be played if the spawner transitioned from inactive to active
		if (__instance.started && !__state)
		{
			// The force flag on the sound patch is set immediately before the call it is meant to
			// affect.
			Sound_Play_MultiplayerPatch.force = true;
			Sound.Play(
				"caveticks",
				__instance.transform.position,
				false,
				reverbOverride: false,
				parentTransform: null,
				volumeOverride: 0.7f,
				pitchOverride: 1f,
				isUi: false,
				muffleOverride: false
			);
		}
	}
}

[HarmonyPatch(typeof(Liquids), "HighGradeStimulantStep")]
static class Liquids_HighGradeStimulantStep_MultiplayerPatch
{
    static void Prefix(Limb limb)
    {
        if (!Net.IsRunning)
            return;
        // Selects the body's own CoUtils, so CoUtils.instance resolves to it during the step. The
        // Postfix clears the override even offline, resetting a field that is already null.
        limb.GetCoUtilsInstance().SelectForMPOverride();
    }

    static void Postfix() => CoUtilsMultiplayer.DeselectMPOverride();
}

[HarmonyPatch(typeof(Liquids), "LowGradeStimulantStep")]
static class Liquids_LowGradeStimulantStep_MultiplayerPatch
{
	static void Prefix(Limb limb)
    {
        if (!Net.IsRunning)
            return;
		limb.GetCoUtilsInstance().SelectForMPOverride();
	}

	static void Postfix() => CoUtilsMultiplayer.DeselectMPOverride();
}

[HarmonyPatch(typeof(CoUtils), "instance", MethodType.Getter)]
public static class CoUtils_instance_MultiplayerPatch
{
    // maintains the true instance of the CoUtils object
    // which actually exists in the game, instead of the dummy
    public static CoUtils original_local_instance;
    /// <summary>
    /// Set by SelectForMPOverride and cleared by DeselectMPOverride, so it is non-null only between
    /// those calls.
    /// </summary>
    public static CoUtils cur_override_instance;

    /// <summary>
    /// Offline, the original getter runs. Online, an active override wins; otherwise the shared
    /// local instance is returned, created if needed.
    /// </summary>
    static bool Prefix(ref CoUtils __result)
    {
        if (!Net.IsRunning)
            return true;
        if(cur_override_instance != null)
        {
            __result = cur_override_instance;
            return false;
        }
        __result = CoUtilsMultiplayer.GetLocalCoUtilsInstance();
        return false;
    }
}

[HarmonyPatch(typeof(CoUtils), "DoTimedOp")]
static class CoUtils_DoTimedOp_MultiplayerPatch
{
    static bool Prefix(CoUtils __instance, ref string id, ref Action operation, ref float duration)
    {
        if (!Net.IsRunning)
            return true;
        // The original delegate is captured before operation is reassigned. When the wrapper later
        // runs, CoUtils.instance points at this instance during the call.
        var origOp = operation;
        operation = () =>
        {
            __instance.SelectForMPOverride();
            origOp();
            CoUtilsMultiplayer.DeselectMPOverride();
        };
        return true;
    }
}

public static class CoUtilsMultiplayer
{
    /// <summary>
    /// Creates a persistent GameObject holding a CoUtils when _inst is empty, and records the first
    /// local instance in original_local_instance.
    /// </summary>
    public static CoUtils GetLocalCoUtilsInstance()
    {
        // init the dummy if it doesn't exist
        // makes the game happy
        if(CoUtils._inst == null)
        {
            var cug = new GameObject("CoUtilsInstance");
            CoUtils_instance_MultiplayerPatch.original_local_instance = cug.AddComponent<CoUtils>();
            UnityEngine.Object.DontDestroyOnLoad(cug);
            CoUtils._inst = CoUtils_instance_MultiplayerPatch.original_local_instance;
        }
        if(CoUtils_instance_MultiplayerPatch.original_local_instance == null)
        {
            CoUtils_instance_MultiplayerPatch.original_local_instance = CoUtils._inst;
        }
        return CoUtils._inst;
    }

    public static ScavPlayer GetPlayer(this CoUtils cu)
    {
        // For any instance other than the shared one, the owner is looked up first through a Body
        // on the same object, then through a ScavPlayer on the parent. Otherwise the local player
        // is returned.
        if(CoUtils._inst != cu)
        {
            if(cu.TryGetComponent(out Body bd) && bd.TryGetNetPlayer(out var plr))
            {
                return plr;
            }
            if(cu.transform.parent != null && cu.transform.parent.TryGetComponent(out ScavPlayer plr2))
            {
                return plr2;
            }
        }
        return ScavPlayer.LocalPlayer;
    }

    public static void SelectForMPOverride(this CoUtils cu)
    {
        // A null argument clears the override, the same as DeselectMPOverride.
        if(cu == null)
        {
            CoUtils_instance_MultiplayerPatch.cur_override_instance = null;
            return;
        }
        CoUtils_instance_MultiplayerPatch.cur_override_instance = cu;
    }

    public static void DeselectMPOverride()
    {
        CoUtils_instance_MultiplayerPatch.cur_override_instance = null;
    }

    public static CoUtils GetCoUtilsInstance(this Limb limb)
    {
        return GetCoUtilsInstance(limb.body);
    }

    public static CoUtils GetCoUtilsInstance(this Body body)
    {
        // Each body carries its own CoUtils, added on first request. A null body falls back to the
        // shared local instance.
        if (body != null)
            return body.GetOrAddComponent<CoUtils>();
        return GetLocalCoUtilsInstance();
    }

    public static CoUtils GetCoUtilsInstance(this NetBody nb)
    {
        if (nb != null && nb.body != null)
            return GetCoUtilsInstance(nb.body);
        return GetLocalCoUtilsInstance();
    }

    /// <summary>
    /// Uses the player's body first, then the player's stored CoUtilsInstance, then the shared
    /// local instance.
    /// </summary>
    public static CoUtils GetCoUtilsInstance(this ScavPlayer plr)
    {
        if(plr != null)
        {
            if (plr.body != null)
                return GetCoUtilsInstance(plr.body);
            if (plr.CoUtilsInstance != null)
                return plr.CoUtilsInstance;
        }
        // fallback
        return GetLocalCoUtilsInstance();
    }
}
