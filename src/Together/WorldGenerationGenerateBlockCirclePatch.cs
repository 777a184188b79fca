using HarmonyLib;

namespace Together
{
    /// <summary>Marks the game's own block circles (chunk auto-updates), whose changes clients make themselves.</summary>
    [HarmonyPatch(typeof(WorldGeneration), "GenerateBlockCircle")]
    public static class WorldGenerationGenerateBlockCirclePatch
    {
        public static bool doing_autoUpdateChunk;

        static void Prefix(bool autoUpdateChunk) => doing_autoUpdateChunk = autoUpdateChunk;
        static void Postfix() => doing_autoUpdateChunk = false;
    }
}
