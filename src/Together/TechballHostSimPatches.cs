using CasualtiesTogetherUtils;
using HarmonyLib;
using UnityEngine;

namespace Together
{
    /// <summary>
    /// `TechballScript.Update` runs on the host ONLY, which owns carry, chase, release and
    /// detection. Clients do nothing locally.
    /// </summary>
    [HarmonyPatch(typeof(TechballScript), "Update")]
    static class TechballScript_Update_HostSim_MultiplayerPatch
    {
        static bool Prefix()
        {
            // The original Update runs offline and on the host. Clients skip it entirely.
            return !Net.IsRunning || Net.IsServer;
        }
    }

    /// <summary>
    /// `Body.EmbedCargo()` and `RemoveCargo()` change the body's health values, so the health is
    /// queued for sending after each.
    /// </summary>
    [HarmonyPatch(typeof(Body), "EmbedCargo")]
    static class Body_EmbedCargo_MultiplayerPatch
    {
        static void Postfix(Body __instance)
        {
            // This is called on every side while networked, but the queue takes the host's
            // calls only. RemoveCargo below checks for the host itself.
            if (!Net.IsRunning || __instance == null)
                return;

            if (__instance.TryGetNetBody(out var nb))
                MedicalSync.Server_QueueSendCharacterHealth(nb, true);
        }
    }

    /// <summary>Cargo taken out in surgery is not embedded in the local body again.</summary>
    [HarmonyPatch(typeof(Body), "EmbedCargo")]
    static class Body_EmbedCargo_BlockReembed_MultiplayerPatch
    {
        static bool Prefix(Body __instance) => !MacroFleshRebuilderMp.BlockCargoReembed(__instance);
    }

    [HarmonyPatch(typeof(Body), "RemoveCargo")]
    static class Body_RemoveCargo_MultiplayerPatch
    {
        static void Postfix(Body __instance)
        {
            if (!Net.IsRunning || __instance == null)
                return;

            // Recorded on every side, before the host-only check, so clients note their own
            // removals too.
            MacroFleshRebuilderMp.NoteLocalCargoRemoved(__instance);

            if (!Net.IsServer)
                return;

            if (__instance.TryGetNetBody(out var nb))
                MedicalSync.Server_QueueSendCharacterHealth(nb, true);
        }
    }

    /// <summary>
    /// `AttachProsthetic` changes the limb's health state, so the host pushes the body's health
    /// after it.
    /// </summary>
    [HarmonyPatch(typeof(Limb), "AttachProsthetic")]
    static class Limb_AttachProsthetic_HealthPush_MultiplayerPatch
    {
        static void Postfix(Limb __instance)
        {
            // Only the host pushes health after a prosthetic is attached.
            if (!Net.IsRunning || !Net.IsServer || __instance == null || __instance.body == null)
                return;

            NetBody nb;
            if (__instance.body.TryGetNetBody(out nb))
                MedicalSync.Server_QueueSendCharacterHealth(nb, true);
        }
    }

    /// <summary>
    /// Stops `MovementCourse.Start` from running while multiplayer is active.
    /// </summary>
    [HarmonyPatch(typeof(MovementCourse), "Start")]
    static class MovementCourse_Start_MultiplayerPatch
    {
        static bool Prefix()
        {
            // Skipped on host and clients alike while networked.
            return !Net.IsRunning;
        }
    }
}
