using BepInEx.Configuration;
using BepInEx.Logging;

namespace DraraVan
{
    /// <summary>The optimiser and fix pack's plugin: its settings and its patches.</summary>
    [BepInPlugin("draravan.optimizer", "DraraVan Optimizer", "1.0.0")]
    [BepInDependency("together.multiplayer", BepInDependency.DependencyFlags.SoftDependency)]
    public class OptimizerMain : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> CompressPooling;
        internal static Harmony harmony;

        private void Awake()
        {
            Log = Logger;
            CompressPooling = Config.Bind("Network", "CompressPooling", true,
                "Sends world chunks to joining players deflated instead of in the stock format.");

            harmony = new Harmony("draravan.optimizer");
            int patched = Together.Plugin.PatchNamespace(harmony, ns => ns == "DraraVan", Log);
            Log.LogInfo($"DraraVan Optimizer patched the game ({patched} patch classes).");

            harmony.Patch(AccessTools.Method(typeof(UIBullshit), "OnGUI"), new HarmonyMethod(typeof(FixGuiLayout), nameof(FixGuiLayout.Allow)));
            harmony.Patch(AccessTools.Method(typeof(UIChoicePrompt), "OnGUI"), new HarmonyMethod(typeof(FixChoicePrompt), nameof(FixChoicePrompt.Begin)),
                new HarmonyMethod(typeof(FixChoicePrompt), nameof(FixChoicePrompt.End)));
            FindTheBug.Install(harmony);
            Together.StateCatchUp.Arm(harmony);
            // Items put into a bag (and a bag's own contents) are tracked for bag sleep.
            harmony.Patch(AccessTools.Method(typeof(Container), "LoadItem"), postfix: new HarmonyMethod(typeof(Together.BagSleep), nameof(Together.BagSleep.Note)));
            Together.FindTheBugInator.Install();
        }

        // The optimiser's and the evidence loggers' per-frame work.
        private void Update()
        {
            using (Together.FindTheBugInator.Time(Together.FindTheBugInator.Opt))
            {
                // Arms the evidence hooks once they are switched on after the start.
                FindTheBug.Arm();
                Together.WallholeZones.Tick();
                Together.ChunkSleep.Tick();
                Together.BagSleep.Tick();
                Together.BagSleep.WriteHost();
                Together.BodyViewParticles.Tick();
                Together.HostPhysProbe.Tick();
            }
        }

        private void LateUpdate()
        {
            Together.ChunkSleep.LateFly();
        }
    }
}
