using LiteNetLib.Utils;
using HarmonyLib;
using System.Reflection.Emit;

namespace Together
{
    [HarmonyPatch(typeof(ConsoleScript), "CheckForCheats")]
    internal static class ConsoleScript_CheckForCheats_MultiplayerPatch
    {
        private static void Prefix(ConsoleScript __instance, ref bool __state)
        {
            // Snapshot the flag before the check runs, so the postfix can tell whether this call
            // is what turned achievements off.
            __state = SteamManager.disableAchievements;
            if(!Net.IsRunning)
                return;
            Con.ConFailIfCheatsDisabled();
        }

        private static void Postfix(bool __state)
        {
            if(!Net.IsRunning || !Net.IsServer)
                return;
            // The host broadcasts only on the false-to-true edge, so repeated checks never resend
            // it.
            if(__state || !SteamManager.disableAchievements)
                return;
            AchievementBreakSync.Server_Broadcast(true);
        }
    }
}
