using HarmonyLib;
using UnityEngine;

namespace Together
{
    // On the host, a guard targets the nearest living player; with none, the vanilla getter runs.
    [HarmonyPatch(typeof(GuardScript), "body", MethodType.Getter)]
    internal static class GuardScript_Body_Nearest_MultiplayerPatch
    {
        static bool Prefix(GuardScript __instance, ref Body __result)
        {
            // Clients keep the vanilla getter; only the host retargets guards.
            if (!Net.IsRunning || !Net.IsServer) {
                return true;
            }
            __result = GuardHost.Nearest(__instance);
            // A null result returns true, so the vanilla getter still supplies a body.
            return __result == null;
        }
    }
}
