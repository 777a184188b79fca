using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using CasualtiesTogether;
using CasualtiesTogetherUtils;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using TMPro;
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;

namespace Together;

/// <summary>
/// Heart-removal surgery in MP. Each player's own surgery counts for them
/// alone. Once the host accepts a removed heart, that player is granted the
/// escape: the surgery door stays open and walking into the pit starts the
/// escape ending.
/// </summary>
public static class MacroFleshRebuilderMp
{
    /// <summary>
    /// Players whose removed heart the host has accepted (host only).
    /// </summary>
    private static readonly HashSet<knetid> HeartAccepted = new();

    /// <summary>
    /// The local player has used the surgery prompt or cleared their cargo.
    /// </summary>
    public static bool LocallyConsumed;
    /// <summary>
    /// The local player's cargo has been removed; it may not be re-embedded.
    /// </summary>
    public static bool CargoClearedLocally;
    /// <summary>
    /// EscapeGranted means this player may leave through the pit. EscapeStarted means the escape
    /// ending has begun, so it only starts once.
    /// </summary>
    public static bool EscapeGranted;
    public static bool EscapeStarted;

    /// <summary>
    /// This clears all surgery state, including the host's accepted set.
    /// </summary>
    public static void ResetLayer()
    {
        LocallyConsumed = false;
        CargoClearedLocally = false;
        EscapeGranted = false;
        EscapeStarted = false;
        HeartAccepted.Clear();
    }

    public static bool HasRemovedHeart(knetid id)
    {
        return HeartAccepted.Contains(id);
    }

    public static void HostAcceptHeartRemoved(ScavPlayer plr)
    {
        if (!Net.IsServer || plr == null) return;
        // Add returns false for a repeat report, so a duplicate heart removal does nothing
        // further.
        if (!HeartAccepted.Add(plr.playerId)) return;

        FindTheBugInator.Mark("blueheartremoved", plr.playerName ?? "?");

        if (plr.body != null)
        {
            // Whoever this player is carrying is dropped before the cargo goes.
            EndingCarry.DropFor(plr.netBody);
        }

        if (plr.body != null)
        {
            // Remove the cargo on the host's copy and resend the health.
            if (plr.body.hasCargo)
                plr.body.RemoveCargo();
            if (Util_MPExtensions.TryGetNetBody(plr.body, out var nb))
                MedicalSync.Server_QueueSendCharacterHealth(nb, true);
        }

        // The host grants its own escape directly. A remote player gets the command sent only to
        // them.
        if (plr.IsLocal)
        {
            GrantLocalEscape();
            return;
        }

        var w = Multiplayer.CreateNamedWriter("CustomCommand");
        w.Put("blueheartremoved", 0);
        Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, w, plr.playerId);
    }

    public static void GrantLocalEscape()
    {
        // A repeat grant only reopens the door. Everything below runs once until ResetLayer.
        if (EscapeGranted)
        {
            OpenLocalSurgeryDoors(true);
            return;
        }

        EscapeGranted = true;
        if (ScavPlayer.LocalPlayer != null && ScavPlayer.LocalPlayer.body != null)
            EndingCarry.DropFor(ScavPlayer.LocalPlayer.netBody);
        EnsureSurgicalDeviceUsable();
        OpenLocalSurgeryDoors(true);

        var lab = EndLabScript.instance;
        // The door and the device are handled even when no lab instance exists.
        if (lab == null) return;
        // With the timer off, MirrorAbdomenAnesthetic returns early from then on.
        lab.doTimer = false;
        if (lab.removedHeart != null)
            lab.removedHeart.SetActive(true);
        if (lab.thoughtUi != null)
            lab.thoughtUi.text = Locale.GetOther("cargosurgery6");
        if (MusicManager.main != null && lab.end2 != null)
            MusicManager.main.PlaySong(lab.end2);
        FindTheBugInator.Mark("surgery-exit");
    }

    public static void NoteLocalCargoRemoved(Body body)
    {
        // Only the local body counts. A client reports its own removal through the command below.
        if (body == null || !Util.IsBodyLocal(body))
            return;

        CargoClearedLocally = true;
        LocallyConsumed = true;
        if (Util_MPExtensions.TryGetNetBody(body, out var nb))
            EndingCarry.DropFor(nb);

        EnsureSurgicalDeviceUsable();
        // Offline there is no host to accept the heart, so the escape is granted at once.
        if (!Net.IsRunning)
        {
            GrantLocalEscape();
            return;
        }

        if (Net.IsServer)
        {
            // The host accepts its own heart directly instead of messaging itself.
            if (ScavPlayer.LocalPlayer != null)
                HostAcceptHeartRemoved(ScavPlayer.LocalPlayer);
            return;
        }

        var w = Multiplayer.CreateNamedWriter("CustomCommand");
        w.Put("blueheartremoved", 0);
        Net.Client_Send(DeliveryMethod.ReliableOrdered, w);
    }

    public static bool BlocksCarry(NetBody carrier)
    {
        if (carrier == null)
            return false;
        // For the local carrier, any one of the three local flags blocks carrying. The host also
        // blocks players it has accepted. A client never blocks remote players.
        if (carrier.IsBodyLocal() || (carrier.plr != null && carrier.plr.IsLocal))
            return LocallyConsumed || CargoClearedLocally || EscapeGranted;
        if (Net.IsServer && carrier.plr != null)
            return HeartAccepted.Contains(carrier.plr.playerId);
        return false;
    }

    /// <summary>
    /// Keeps cargo from being embedded again in the local body after surgery.
    /// </summary>
    public static bool BlockCargoReembed(Body body)
    {
        return CargoClearedLocally && body != null && Util.IsBodyLocal(body);
    }

    public static void ConsumeLocalPrompt()
    {
        LocallyConsumed = true;
        EnsureSurgicalDeviceUsable();
    }

    /// <summary>
    /// Adds a UsableObject to every surgical device that lacks one.
    /// </summary>
    public static void EnsureSurgicalDeviceUsable()
    {
        // The whole scene is scanned on every call. Sort order is not needed, because each device
        // is handled on its own.
        foreach (var dev in Object.FindObjectsByType<SurgicalDeviceBehavior>(FindObjectsSortMode.None))
        {
            if (dev == null) continue;
            if (dev.GetComponent<UsableObject>() == null)
                dev.gameObject.AddComponent<UsableObject>();
        }
    }

    // ===========================================================
    //  Surgery door and abdomen anesthetic.
    // ===========================================================

    public static void OpenLocalSurgeryDoors(bool permanent = false)
    {
        foreach (var lab in Object.FindObjectsByType<EndLabScript>(FindObjectsSortMode.None))
        {
            if (lab != null && lab.surgeryDoor != null)
                ForceSurgeryDoorOpen(lab.surgeryDoor, permanent);
        }
    }

    /// <summary>
    /// Re-enables the door; when permanent, also marks it open and turns
    /// off its collider.
    /// </summary>
    public static void ForceSurgeryDoorOpen(CosmeticDoor door, bool permanent)
    {
        if (door == null)
            return;

        // A non-permanent open only lifts forceDisable. The open state and the collider are left
        // as they are.
        door.forceDisable = false;

        if (!permanent)
            return;

        // If writing the private field fails, the failure is ignored, so the collider still gets
        // turned off.
        try { SurgeryDoorOpen(door) = true; }
        catch { }

        var col = door.GetComponent<Collider2D>();
        if (col != null)
            col.enabled = false;
    }

    public static void KeepSurgeryDoorOpenDuringEscape(EndLabScript lab)
    {
        if (!EscapeGranted || lab == null || lab.surgeryDoor == null)
            return;

        ForceSurgeryDoorOpen(lab.surgeryDoor, permanent: true);
    }

    /// <summary>
    /// The field reference is built once, when the type is initialised.
    /// </summary>
    private static readonly AccessTools.FieldRef<CosmeticDoor, bool> SurgeryDoorOpen =
        AccessTools.FieldRefAccess<CosmeticDoor, bool>("open");

    public static void MirrorAbdomenAnesthetic(EndLabScript lab)
    {
        // Mirroring only happens while the lab timer runs and surgery cannot start yet.
        if (lab == null || lab.canStartSurgery || !lab.doTimer) return;

        var body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (body == null) return;

        var me = body.GetComponent<CoUtils>();
        if (me == null) return;

        // Read the body's own torso anesthetic, falling back to the
        // limb-named entry, before copying it to the local instance.
        float required = ConcurrentEndings.SurgeryAnestheticDurationRequired;
        float have = me.DurationOf("localanestheticDownTorso");
        // If the torso key is short, the key built from limbs[2]'s name replaces the value read.
        // It is used only when it differs from the torso key.
        if (have < required && body.limbs != null && body.limbs.Length > 2 && body.limbs[2] != null)
        {
            string altName = "localanesthetic" + body.limbs[2].name;
            if (altName != "localanestheticDownTorso")
                have = me.DurationOf(altName);
        }
        if (have < required) return;

        var surgeon = CoUtilsMultiplayer.GetLocalCoUtilsInstance();
        // Nothing is copied when there is no separate local instance.
        if (surgeon == null || surgeon == me) return;
        // The local instance is only ever topped up, never shortened.
        if (surgeon.DurationOf("localanestheticDownTorso") >= required) return;

        // The callback is empty, because the op is used only to hold the duration `have`.
        surgeon.DoTimedOp("localanestheticDownTorso", () => { }, have);
    }

    // ===========================================================
    //  The pit. Once the escape is granted, walking into the pit
    //  starts the escape ending.
    // ===========================================================

    public static void TryStartEscapeFromPit(Body body)
    {
        if (EscapeStarted || !EscapeGranted || body == null || body.hasCargo) return;
        if (WorldGeneration.world == null) return;
        var pos = (Vector2)body.transform.position;
        // The pit is the area where y is above 270 and x is below 370. For example, (300, 280)
        // starts the escape, while (300, 260) or (380, 280) do not.
        if (pos.y <= 270f || pos.x >= 370f) return;

        OpenLocalSurgeryDoors(true);
        // The ending is started through the game's method, so the once-only prefix below sets
        // EscapeStarted.
        WorldGeneration.world.StartCoroutine(WorldGeneration.world.EscapeEnding());
    }
}

/// <summary>
/// In MP the surgical device starts the cargo minigame only for a local body
/// that has cargo and enough abdomen anesthetic, and not once the escape is
/// granted or the cargo was already cleared.
/// </summary>
[HarmonyPatch(typeof(SurgicalDeviceBehavior), "OnUse")]
internal static class SurgicalDeviceBehavior_OnUse_MultiplayerPatch
{
    private static bool Prefix()
    {
        if (!Net.IsRunning)
            return true;

        var body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        // limbs[2] is handed to the minigame as the cargo limb. Without it, the use is swallowed
        // silently.
        if (body == null || body.limbs == null || body.limbs.Length <= 2 || body.limbs[2] == null)
            return false;

        // A granted escape, or cleared cargo with none present, is refused with the denied sound.
        if (MacroFleshRebuilderMp.EscapeGranted ||
            (MacroFleshRebuilderMp.CargoClearedLocally && !body.hasCargo))
        {
            if (PlayerCamera.main != null) PlayerCamera.main.PlayUISound(PlayerCamera.UISoundType.doorDenied);
            return false;
        }

        if (!body.hasCargo || !ConcurrentEndings.HasEnoughAbdomenAnesthetic())
        {
            if (PlayerCamera.main != null) PlayerCamera.main.PlayUISound(PlayerCamera.UISoundType.doorDenied);
            return false;
        }

        MacroFleshRebuilderMp.EnsureSurgicalDeviceUsable();

        if (MinigameBase.main != null)
            MinigameBase.main.StartMinigame(new CargoMinigame(body.limbs[2]));
        // The game's OnUse never runs in multiplayer.
        return false;
    }

    private static void Postfix()
    {
        // The postfix runs even after the prefix skipped the original. The prompt is used up
        // whenever a cargo minigame is active after the call.
        if (!Net.IsRunning || MinigameBase.main == null || !(MinigameBase.main.currentMinigame is CargoMinigame))
            return;
        MacroFleshRebuilderMp.ConsumeLocalPrompt();
    }
}

/// <summary>
/// In MP the cargo minigame's limb takes no pain and no force.
/// </summary>
[HarmonyPatch(typeof(CargoMinigame), "Update")]
internal static class CargoMinigame_Update_NoPain_MultiplayerPatch
{
    private static void Postfix(CargoMinigame __instance)
    {
        if (!Net.IsRunning || __instance == null || __instance.limb == null)
            return;

        // Both values are reapplied every frame.
        __instance.limb.pain = 0f;
        __instance.limb.forceMult = 0f;
    }
}

/// <summary>
/// Each lab update keeps the door open during the escape, mirrors the
/// abdomen anesthetic and checks the pit.
/// </summary>
[HarmonyPatch(typeof(EndLabScript), "Update")]
internal static class EndLabScript_Update_PitEnding_MultiplayerPatch
{
    private static void Postfix(EndLabScript __instance)
    {
        if (!Net.IsRunning)
            return;

        // Door upkeep runs even without a camera. The anesthetic mirror and the pit check need
        // one.
        MacroFleshRebuilderMp.KeepSurgeryDoorOpenDuringEscape(__instance);

        if (PlayerCamera.main == null)
            return;

        MacroFleshRebuilderMp.MirrorAbdomenAnesthetic(__instance);
        MacroFleshRebuilderMp.TryStartEscapeFromPit(PlayerCamera.main.body);
    }
}

/// <summary>
/// The escape ending runs only once in MP; later starts get an empty coroutine.
/// </summary>
[HarmonyPatch(typeof(WorldGeneration), "EscapeEnding")]
internal static class WorldGeneration_EscapeEnding_Once_MultiplayerPatch
{
    private static bool Prefix(ref IEnumerator __result)
    {
        if (!Net.IsRunning)
            return true;
        // Later starts get an empty coroutine, so a caller's StartCoroutine still has something to
        // run.
        if (MacroFleshRebuilderMp.EscapeStarted)
        {
            __result = Done();
            return false;
        }

        // The flag is set before the original runs, so any start made from inside the ending is
        // already refused.
        MacroFleshRebuilderMp.EscapeStarted = true;
        FindTheBugInator.Mark("escape-ending");
        return true;
    }

    private static IEnumerator Done()
    {
        yield break;
    }
}
