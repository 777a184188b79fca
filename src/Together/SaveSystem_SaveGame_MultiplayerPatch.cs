using HarmonyLib;

namespace Together
{
    /// <summary>Only the host saves a multiplayer run; a checkpoint saves one player's body by pointing the save at it.</summary>
    [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.SaveGame))]
    public static class SaveSystem_SaveGame_MultiplayerPatch
    {
        static bool forcing;

        static bool Prefix() => forcing || !Net.IsClient && !SavesystemPatch.PreserveSave;

        /// <summary>The host's own save at a layer's boundary also writes each player's checkpoint (and the run's rules).</summary>
        static void Postfix()
        {
            if (!forcing && Net.IsServer && WorldGeneration.world != null && WorldGeneration.world.doingRegen) PlayerCheckpoint.WriteLayerTransition();
        }

        /// <summary>Saves with this body as the saved one, whatever body the camera follows.</summary>
        public static void WriteForced(Body body)
        {
            PlayerCamera cam = PlayerCamera.main;
            if (cam == null || body == null) return;
            Body was = cam.body;
            forcing = true;
            try
            {
                cam.body = body;
                SaveSystem.SaveGame();
            }
            finally
            {
                cam.body = was;
                forcing = false;
            }
        }
    }
}
