/*
 * Gates a set of diagnostic loggers on one switch and writes their lines to the Together log with
 * a [findthebuginator] prefix. Install binds the FindTheBug config entry if it is absent, then
 * calls Arm. Arm patches the cache, TextMeshPro and bag loggers once, and only while On is true.
 * Other code reports events through the Note methods. Tick, called repeatedly, writes a summary
 * every 10 s of real time that joins each module's Evidence string with the decay and pour counts,
 * then resets those two counts.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DraraVan
{
    // Evidence log for real runs, no debugger attach. Off skips the hooks.
    // Also on while mp verbose is on.
    internal static class FindTheBug
    {
        /// <summary>
        /// Null until Install binds it; while it is null, On follows only the multiplayer verbose
        /// flag.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;

        private static Harmony _harmony;
        /// <summary>
        /// Set once the hooks are patched, so repeated Arm calls never patch twice. Nothing clears
        /// it, so switching On off later leaves the hooks in place while Write drops their lines.
        /// </summary>
        private static bool _armed;

        internal static bool On
        {
            get { return Together.Multiplayer.verbose || (Enabled != null && Enabled.Value); }
        }

        internal static void Install(Harmony harmony)
        {
            _harmony = harmony;
            // Binding is skipped without a plugin instance, which leaves On tied to verbose alone.
            if (Enabled == null && Together.Plugin.main != null)
            {
                Enabled = Together.Plugin.main.Config.Bind(
                    "Probe",
                    "FindTheBug",
                    true,
                    "Evidence loggers. Off skips their hooks. Also on while mp verbose is on.");
            }

            // Arm is internal, so a later call can patch hooks that were skipped here while On was
            // false.
            Arm();
        }

        internal static void Arm()
        {
            if (_armed || _harmony == null || !On)
            {
                return;
            }
            _armed = true;
            EvidenceCache.Arm(_harmony);
            EvidenceTmpMemoryLeak.Arm(_harmony);
            EvidenceBag.Arm(_harmony);
        }

        internal static void Write(string line)
        {
            if (!On || line == null)
            {
                return;
            }
            Together.log.l("[findthebuginator] " + line, false);
        }

        // Event reports: lines tagged by what they saw, and one summary of the counters every 10 s.
        private const float SummarySeconds = 10f;
        private static float _nextSummary = -1f;
        private static int _decays;
        private static int _pours;
        /// <summary>
        /// Last dead state logged per item instance id, so a light is logged when it dies or
        /// comes back, not every frame.
        /// </summary>
        private static readonly Dictionary<int, bool> _flash = new Dictionary<int, bool>();

        internal static void Say(string tag, string message)
        {
            Write(tag + " " + message);
        }

        internal static void Tick()
        {
            if (!On)
            {
                return;
            }
            float now = Time.unscaledTime;
            // A negative value means not started: the first Tick only schedules, so the first
            // summary lands 10 s after it.
            if (_nextSummary < 0f)
            {
                _nextSummary = now + SummarySeconds;
                return;
            }
            if (now < _nextSummary)
            {
                return;
            }
            // Rescheduled from now, not from the old deadline, so a late tick pushes later
            // summaries back.
            _nextSummary = now + SummarySeconds;
            Write("evidence " + FixGuiLayout.Evidence() + " " + EvidenceTmpMemoryLeak.Evidence() + " " + EvidenceCache.Evidence() +
                  " " + EvidenceBag.Evidence() + " " + FixChunkBlock.Evidence() + " " + FixChunkFluid.Evidence() +
                  " decay=" + _decays + " pours=" + _pours);
            // Only decay and pour cover a single window. The chunk, GUI and TextMeshPro counts in
            // the Evidence strings are running totals that are not reset here.
            _decays = 0;
            _pours = 0;
        }

        internal static void NotePourStart(WaterContainerItem from, WaterContainerItem to)
        {
            if (!On)
            {
                return;
            }
            // Only starts are counted; NotePourDone logs a line without counting.
            _pours++;
            Write("pour start from=" + Liquid(from) + " to=" + Liquid(to));
        }

        internal static void NotePourDone(WaterContainerItem to, WaterContainerItem from, float ml)
        {
            if (!On)
            {
                return;
            }
            Write("pour done ml=" + ml.ToString("0.#") + " from=" + Liquid(from) + " to=" + Liquid(to));
        }

        internal static void NoteDecay(Item item)
        {
            if (!On || item == null)
            {
                return;
            }
            // Decays are only counted, never logged per item, and the count appears in the next
            // summary.
            _decays++;
        }

        internal static void NoteFlash(Item item, string where)
        {
            if (!On || item == null)
            {
                return;
            }
            // Dead means condition at or below 0.05, or a battery without charge; for example,
            // condition 0.04 is dead even with a charged battery.
            bool dead = item.condition <= 0.05f || (item.battery != null && !item.battery.hasCharge);
            int key = item.GetInstanceID();
            bool was;
            // A line is written on the first sighting or when dead flips, keyed by Unity instance
            // id.
            if (_flash.TryGetValue(key, out was) && was == dead)
            {
                return;
            }
            // Past 500 entries the map is emptied, so every light logs again on its next call.
            if (_flash.Count > 500)
            {
                _flash.Clear();
            }
            _flash[key] = dead;
            Write("flash " + where + " res=" + item.id + " cond=" + item.condition.ToString("0.###") + " dead=" + (dead ? 1 : 0));
        }

        internal static void NoteLiquidHold(WaterContainerItem container, int parts)
        {
            if (!On)
            {
                return;
            }
            Write("liquid hold " + Liquid(container) + " parts=" + parts);
        }

        internal static void NoteLiquidApply(WaterContainerItem container, float ml, int parts)
        {
            if (!On)
            {
                return;
            }
            Write("liquid apply " + Liquid(container) + " ml=" + ml.ToString("0.#") + " parts=" + parts);
        }

        internal static void NoteTurretMiss(ushort syncId, Vector2 pos, bool seeing, bool fired)
        {
            if (!On)
            {
                return;
            }
            Write("turret miss sync=" + syncId + " pos=" + pos.x.ToString("0.0") + "," + pos.y.ToString("0.0") +
                  " seeing=" + (seeing ? 1 : 0) + " fired=" + (fired ? 1 : 0));
        }

        internal static void NoteTurretBang(CeilingTurret turret, Vector2 shotPos, bool seeing)
        {
            if (!On)
            {
                return;
            }
            Write("turret bang " + (turret != null ? turret.name + "@" + turret.GetInstanceID() : "null") + " pos=" +
                  shotPos.x.ToString("0.0") + "," + shotPos.y.ToString("0.0") + " seeing=" + (seeing ? 1 : 0));
        }

        private static string Liquid(WaterContainerItem container)
        {
            if (container == null)
            {
                return "null";
            }
            Item item = container.GetComponent<Item>();
            // Uses the Item id when present, else the object name, plus the instance id to tell
            // copies apart.
            return (item != null ? item.id : container.name) + "@" + container.GetInstanceID();
        }
    }
}
