using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DraraVan
{
    // Evidence log for real runs, no debugger attach. Off skips the hooks.
    // Also on while mp verbose is on.
    internal static class FindTheBug
    {
        internal static ConfigEntry<bool> Enabled;

        private static Harmony _harmony;
        /// <summary>
        /// Arm patches only once; later calls return early, and turning On off afterwards does not
        /// remove the hooks.
        /// </summary>
        private static bool _armed;

        internal static bool On
        {
            get { return Together.Multiplayer.verbose || (Enabled != null && Enabled.Value); }
        }

        internal static void Install(Harmony harmony)
        {
            _harmony = harmony;
            // Bound only once, and only when the plugin exists; otherwise Enabled stays null and
            // On follows verbose alone.
            if (Enabled == null && Together.Plugin.main != null)
            {
                Enabled = Together.Plugin.main.Config.Bind(
                    "Probe",
                    "FindTheBug",
                    true,
                    "Evidence loggers. Off skips their hooks. Also on while mp verbose is on.");
            }

            Arm();
        }

        internal static void Arm()
        {
            // Safe to call again later, since it only patches if On is true at that moment.
            if (_armed || _harmony == null || !On)
            {
                return;
            }
            _armed = true;
            EvidenceCache.Arm(_harmony);
        }

        internal static void Write(string line)
        {
            if (!On || line == null)
            {
                return;
            }
            Together.log.l("[findthebuginator] " + line, false);
        }
    }
}
