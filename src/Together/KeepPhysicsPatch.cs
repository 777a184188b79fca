using HarmonyLib;
using UnityEngine;

namespace Together;

/// <summary>
/// While the server holds a remote body with telekinesis, incoming sync data is not applied to that
/// body, so it does not overwrite what the drag's forces are doing.
/// </summary>
[HarmonyPatch(typeof(SyncBody), "ApplyDataToBody")]
internal static class KeepPhysicsPatch
{
   private static bool Prefix(SyncBody __instance)
   {
      // Only the server skips sync; clients apply it as usual.
      if (!Multiplayer.IsNetworkActiveAndIsServer()) return true;
      if (__instance is null || __instance.nb == null) return true;
      if (!Con._DEV_TELEKINESIS) return true;
      if (!Grab.TryRemote(Con._DEV_TELEKINESIS_OBJECT, out NetBody nb)) return true;
      // Only the held body's sync data is dropped; every other body applies as usual.
      if (nb != __instance.nb) return true;

      return false;
   }
}
