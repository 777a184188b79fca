/*
 * Skips the held body's own FixedUpdate; every other body runs normally.
 */
using HarmonyLib;

namespace Together;

[HarmonyPatch(typeof(Body), "FixedUpdate")]
internal static class HeldRagdollPatch
{
   private static bool Prefix(Body __instance) => DragPatch.HeldVictim != __instance;
}
