/*
 * Controls the pre-run loading coroutine in a networked session: a client cannot start the game
 * itself, and the server announces the start before the original load runs.
 */
using HarmonyLib;

namespace Together
{
    [HarmonyPatch(typeof(PreRunScript), "WaitLoad")]
    public static class ScavGameStartPatch
    {
        public static bool starting_game = false;

        private static bool Prefix(PreRunScript __instance, ref System.Collections.IEnumerator __result)
        {
            if(Net.IsRunning)
            {
                // If a start is already flagged, the original runs once and the flag is cleared.
                if(starting_game)
                {
                    Multiplayer.DoMultiplayerStatusMessageLog(Lang.Get("client_starting_game_by_server"));
                    starting_game = false;
                    return true;
                }
                if(Net.IsClient)
                {
                    Multiplayer.DoMultiplayerStatusMessageLog(Lang.Get("client_cant_start_game"));
                    starting_game = false;
                    // Returning false skips the original, and the caller gets an empty enumerator
                    // that ends at once.
                    __result = new System.Collections.Generic.List<object>().GetEnumerator();
                    return false;
                }
                // The flag is set only while the announce call runs and is cleared again before
                // the original load runs.
                starting_game = true;
                __instance.UpdateAllSettingDisplays();

                ServerMain.Server_Announce_GAME_START();

                Multiplayer.showMultiplayerMenu = false;
            }
            else
            {
                Multiplayer.showMultiplayerMenu = false;
            }
            starting_game = false;
            return true;
        }
    }
}
