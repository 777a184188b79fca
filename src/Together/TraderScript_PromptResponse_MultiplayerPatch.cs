/*
 * Rewrites TraderScript.PromptResponse's body reads and replaces Talker.PromptTraderResponse
 * during network play. Every trader whose collider lies within 20 units of a living talker gets
 * the talker's body as its tracker's focused_body, then answers through the tracker's og.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using LiteNetLib.Utils;
using Unity.VisualScripting;
using UnityEngine;

namespace Together;

[HarmonyPatch(typeof(TraderScript), nameof(TraderScript.PromptResponse))]
internal static class TraderScript_PromptResponse_MultiplayerPatch {
    public static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, ILGenerator generator,
            MethodBase __originalMethod)
    {
        return BodyGetterOverrider.TranspileAll(instructions, generator,
            __originalMethod.DeclaringType);
    }
}

[HarmonyPatch(typeof(Talker), nameof(Talker.PromptTraderResponse))]
internal static class Talker_PromptTraderResponse_MultiplayerPatch {
    private static bool Prefix(Talker __instance, string textType)
    {
        // Offline, vanilla PromptTraderResponse runs unchanged.
        if (!Net.IsRunning)
            return true;
        // If the talker's body is null or dead, no trader answers, and vanilla is still skipped.
        if (__instance.body != null && __instance.body.alive)
            foreach (GameObject item in Physics2D
                .OverlapCircleAll(__instance.body.transform.position, 20f)
                .Where(x => x.GetComponent<TraderScript>() != null)
                .Select(x => x.gameObject)) {
              TrackerTrader trackerTrader = item.GetOrAddComponent<TrackerTrader>();
              // focused_body is set on each trader's tracker before its PromptResponse call, so
              // that response sees this talker's body.
              trackerTrader.focused_body = __instance.body;
              trackerTrader.og.PromptResponse(textType);
            }
        /// Every trader in range answers the talker's body through its
        /// tracker; vanilla never runs.
        return false;
    }
}
