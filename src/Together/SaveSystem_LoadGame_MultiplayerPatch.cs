using HarmonyLib;

namespace Together
{
    /// <summary>
    /// A client never loads a save into the host's world; the host loads a player's checkpoint by ForceLoad. A new
    /// host whose character is not in a handed-over expedition does not load the old host's root save either.
    /// </summary>
    [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.LoadGame))]
    public static class SaveSystem_LoadGame_MultiplayerPatch
    {
        static bool forcing;

        static bool Prefix() => forcing || (!Net.IsClient && !TransferTransport.SkipTransferredRootBody());

        public static void ForceLoad()
        {
            forcing = true;
            try { SaveSystem.LoadGame(); }
            finally { forcing = false; }
        }
    }
}
