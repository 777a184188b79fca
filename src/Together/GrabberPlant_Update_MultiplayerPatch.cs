using HarmonyLib;
using UnityEngine;

namespace Together
{
    /// <summary>The host runs the grabber plant; clients draw its tip where the host's is and skip their own update.</summary>
    [HarmonyPatch(typeof(GrabberPlant), "Update")]
    public static class GrabberPlant_Update_MultiplayerPatch
    {
        static bool Prefix(GrabberPlant __instance) => !Net.IsRunning || Net.IsServer;

        /// <summary>The plant is near enough to a player to be worth syncing.</summary>
        public static bool Live(Vector2 pos) => SharedMain.WorldInSimRange(pos);

        public static Vector2 Aim(GrabberPlant plant) => plant.tip != null ? (Vector2)plant.tip.position : (Vector2)plant.transform.position;

        public static void WriteScale(GrabberPlant plant, SyncInfo si)
        {
            if (plant.tip != null) si._scale.Value = plant.tip.localScale;
        }

        public static void Follow(GrabberPlant plant, SyncInfo si)
        {
            if (plant.tip == null) return;
            plant.tip.position = (Vector2)si.grabberplant_tipPos.Value;
            Vector2 s = si._scale.Value;
            if (s != Vector2.zero) plant.tip.localScale = s;
        }
    }
}
