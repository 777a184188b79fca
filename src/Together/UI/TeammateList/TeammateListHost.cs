using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace Together.UI.TeammateList
{
    /// <summary>
    /// Owns the teammate list: ticks and draws its Roster each frame, keeps the collapse key's config entry and
    /// the chip state of the viewer and of each teammate.
    /// </summary>
    internal sealed class TeammateListHost : MonoBehaviour
    {
        public static ConfigEntry<KeyboardShortcut> CollapseKey;
        public static ManualLogSource Log;
        /// <summary>True while the local player's body has no chip (they cannot read teammates' vitals).</summary>
        public static bool ViewerUnchipped;
        public static Roster Roster;

        /// <summary>Binds the collapse key in the plugin's config and adds the host to the plugin's object.</summary>
        internal static void Create(GameObject owner, ConfigFile config, ManualLogSource log)
        {
            Log = log;
            CollapseKey = config.Bind("Teammate list", "CollapseKey", new KeyboardShortcut(KeyCode.LeftAlt),
                "Shows or hides the teammate list.");
            owner.AddComponent<TeammateListHost>();
        }

        private void Awake()
        {
            Roster = new Roster();
        }

        private void Update()
        {
            using (FindTheBugInator.Time(FindTheBugInator.Roster)) Roster.Tick();
        }

        private void OnGUI()
        {
            Roster.Draw();
        }

        public static void NoteUnchipped(ScavPlayer plr, bool unchipped)
        {
            if (plr != null && plr.IsLocal) ViewerUnchipped = unchipped;
            Roster?.NoteTargetUnchipped(plr, unchipped);
        }

        /// <summary>A new layer is loaded: the chips are read again.</summary>
        public static void NoteLayerReady()
        {
            Roster?.ResampleChipFlags();
        }

        public static void RefreshViewerChip()
        {
            ScavPlayer local = ScavPlayer.LocalPlayer;
            if (local != null) ViewerUnchipped = local.IsUnchipped();
        }
    }
}
