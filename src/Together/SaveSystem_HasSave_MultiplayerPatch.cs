using HarmonyLib;

namespace Together
{
    /// <summary>A client has no save of a multiplayer run; force makes the save count as there while a checkpoint loads.</summary>
    [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.HasSave))]
    public static class SaveSystem_HasSave_MultiplayerPatch
    {
        public static bool force;

        static void Postfix(ref bool __result)
        {
            if (force) __result = true;
            else if (Net.IsClient) __result = false;
        }
    }
}
