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
            // The host's rules: sv_cheats lets the host cheat, and a client too when AllowClientCheatCommands is on.
            // The game's own value comes back when the check is done.
            gameCheatsEnabled = Con.cheatsEnabled;
            Con.cheatsEnabled = Multiplayer.rules.sv_cheats && (Net.IsServer || Multiplayer.rules.AllowClientCheatCommands);
            Con.ConFailIfCheatsDisabled();
        }

        static bool gameCheatsEnabled;

        private static void Postfix(bool __state)
        {
            if(Net.IsRunning)
                Con.cheatsEnabled = gameCheatsEnabled;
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
