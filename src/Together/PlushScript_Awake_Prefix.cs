using HarmonyLib;
using UnityEngine;

namespace Together
{
    /// <summary>A plush picks its look from its index (random once on the host; clients get the host's index).</summary>
    [HarmonyPatch(typeof(PlushScript), "Awake")]
    public static class PlushScript_Awake_Prefix
    {
        public static void Prefix(PlushScript __instance)
        {
            if (__instance == null || __instance.possibleSprites == null || __instance.possibleSprites.Length == 0) return;
            if (__instance.index < 0 || __instance.index >= __instance.possibleSprites.Length)
                __instance.index = UnityEngine.Random.Range(0, __instance.possibleSprites.Length);
        }
    }
}
