using HarmonyLib;
using UnityEngine;

namespace Together
{
    /// <summary>The host runs drill pods; a pod's working state is kept on a component that its entity syncs.</summary>
    [HarmonyPatch(typeof(DrillPod), "Update")]
    public static class DrillPod_Update_MultiplayerPatch
    {
        public class DrillPodMultiplayerRewrite : MonoBehaviour
        {
            public DrillPod drill;
            public bool working;
        }

        static bool Prefix(DrillPod __instance)
        {
            if (!Net.IsRunning) return true;
            var rewrite = __instance.GetComponent<DrillPodMultiplayerRewrite>() ?? __instance.gameObject.AddComponent<DrillPodMultiplayerRewrite>();
            rewrite.drill = __instance;
            if (Net.IsServer) rewrite.working = __instance.working;
            return Net.IsServer;
        }
    }
}
