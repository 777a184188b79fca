using HarmonyLib;

namespace Together
{
    /// <summary>Only the host repairs a drill pod; clients follow the host's working state.</summary>
    [HarmonyPatch(typeof(DrillPod), "OnUse")]
    public static class DrillPod_OnUse_MultiplayerPatch
    {
        static bool Prefix() => !Net.IsClient;

        /// <summary>The host says the pod works: it is repaired here too.</summary>
        public static void ForceRepairDrill(DrillPod drill)
        {
            if (drill == null) return;
            drill.broken = false;
            drill.working = true;
        }
    }
}
