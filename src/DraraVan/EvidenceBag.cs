/*
 * Watches networked buildings through a Harmony prefix on BuildingEntity.Update and writes one
 * trace line the first time a building's health falls below 0.5. Each such line also opens a
 * three-second window in which WatchingItem reports any loose item as watched. Building and Drops
 * build the description of the building, and AfterItemStart builds the matching description of an
 * item. Every line goes through Line, which counts it and writes it via FindTheBug.Write. The
 * dedup map, the window end and the line counter are static and shared by all buildings, and
 * nearly every entry point returns early when FindTheBug.On is false.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Together;
using UnityEngine;

namespace DraraVan
{
    /// <summary>
    /// Logs a building once when its health drops below half, with its sync
    /// and drops. Dedup happens before any work.
    /// </summary>
    internal static class EvidenceBag
    {
        /// <summary>
        /// Keyed by Unity instance id. A key is present while its building stays below half health
        /// after being logged; only presence is read, never the byte.
        /// </summary>
        private static readonly Dictionary<int, byte> _logged = new Dictionary<int, byte>();
        /// <summary>
        /// Unscaled time in seconds until which WatchingItem treats every unparented item as
        /// watched.
        /// </summary>
        private static double _hotUntil;
        /// <summary>
        /// Incremented once per Line call and reported by Evidence, e.g. "bagTrace=12".
        /// </summary>
        private static int _lines;

        internal static bool On
        {
            get { return FindTheBug.On; }
        }

        internal static string Evidence()
        {
            return "bagTrace=" + _lines;
        }

        internal static void Arm(Harmony harmony)
        {
            MethodInfo m = AccessTools.Method(typeof(BuildingEntity), "Update");
            if (m == null)
            {
                FindTheBug.Write("evidencebag missed BuildingEntity.Update");
                return;
            }
            // Priority.First orders this prefix ahead of lower-priority prefixes on Update.
            harmony.Patch(m, new HarmonyMethod(typeof(EvidenceBag), "OnBuildingUpdate") { priority = Priority.First });
        }

        internal static void Arm()
        {
            if (!On) return;
            // Keeps the later of the stored end and now plus three seconds, so arming never
            // shortens a window.
            double until = Time.unscaledTimeAsDouble + 3.0;
            if (until > _hotUntil) _hotUntil = until;
        }

        internal static void Line(string message)
        {
            if (!On) return;
            _lines++;
            FindTheBug.Write("evidencebag " + message);
        }

        internal static string Side()
        {
            // IsHost is tested before IsServer, so when both hold the result is "host".
            if (!Net.IsRunning) return "offline";
            if (Net.IsHost) return "host";
            if (Net.IsServer) return "server";
            return "client";
        }

        internal static string Building(BuildingEntity be)
        {
            // Returns an empty string rather than null when tracing is off, so callers can
            // concatenate it directly.
            if (!On) return "";
            if (be == null) return "building=null";
            string sync = "none";
            SyncInfo si;
            // sync stays "none" unless the game object is found in NetObjectRegistry.
            if (be.gameObject != null && NetObjectRegistry.TryGetSyncInfo(be.gameObject, out si)) sync = si.syncId.ToString();
            Vector2 pos = (Vector2)be.transform.position;
            // Only Item2 of the returned pair is used, and it is printed with no decimals.
            float nearest = ScavPlayer.GetDistanceToNearestLivingPlayer(pos).Item2;
            return "res=" + be.id +
                   " health=" + BuildingEntityGetters.GetHealth(be).ToString("0.###") +
                   " sync=" + sync +
                   " pos=" + pos.x.ToString("0.0") + "," + pos.y.ToString("0.0") +
                   " living=" + ScavPlayer.AllLivingPlayers.Count +
                   " nearest2=" + nearest.ToString("0") +
                   " " + Drops(be);
        }

        private static string Drops(BuildingEntity be)
        {
            StringBuilder sb = new StringBuilder();
            // The roll table shows at most the first 8 entries as id@chance, but the count covers
            // all of them. For example, 10 entries give "roll=10[" followed by 8 items. A null
            // array prints "roll=0" with no brackets.
            ItemDrop[] roll = be.itemsDropOnDestroy;
            int rollCount = roll != null ? roll.Length : 0;
            sb.Append("roll=").Append(rollCount);
            if (rollCount > 0)
            {
                sb.Append('[');
                int rollShown = rollCount < 8 ? rollCount : 8;
                for (int i = 0; i < rollShown; i++)
                {
                    if (i > 0) sb.Append(',');
                    ItemDrop d = roll[i];
                    if (d == null) sb.Append("null");
                    else sb.Append(d.id).Append('@').Append(d.chance.ToString("0.##"));
                }
                sb.Append(']');
            }
            // The always table lists ids only, under the same cap of 8.
            ItemDrop[] always = be.alwaysDrop;
            int alwaysCount = always != null ? always.Length : 0;
            sb.Append(" always=").Append(alwaysCount);
            if (alwaysCount > 0)
            {
                sb.Append('[');
                int alwaysShown = alwaysCount < 8 ? alwaysCount : 8;
                for (int i = 0; i < alwaysShown; i++)
                {
                    if (i > 0) sb.Append(',');
                    ItemDrop d = always[i];
                    sb.Append(d != null ? d.id : "null");
                }
                sb.Append(']');
            }
            sb.Append(" guaranteed=").Append(be.guaranteedDropAmount);
            return sb.ToString();
        }

        internal static bool WatchingItem(Item item)
        {
            // An item is watched only when tracing is on, the network is running, the world is
            // generated and the item has no parent. Among those, it is watched during the hot
            // window, or outside the window when it carries FreshItemDrop.
            if (!On || item == null || !Net.IsRunning) return false;
            if (!CasualtiesTogetherUtils.Util.IsWorldGenerated()) return false;
            if (item.transform.parent != null) return false;
            if (Time.unscaledTimeAsDouble <= _hotUntil) return true;
            return item.GetComponent<FreshItemDrop>() != null;
        }

        internal static void AfterItemStart(Item item)
        {
            if (!On) return;
            // A null item still yields a line, so the trace shows that the start happened.
            if (item == null)
            {
                Line("item start " + Side() + " destroyed during register");
                return;
            }
            bool reg = NetObjectRegistry.IsRegistered(item.gameObject);
            string sync = "none";
            SyncInfo si;
            // The registry is asked for sync info only when the object is registered.
            if (reg && NetObjectRegistry.TryGetSyncInfo(item.gameObject, out si)) sync = si.syncId.ToString();
            float nearest = ScavPlayer.GetDistanceToNearestLivingPlayer((Vector2)item.transform.position).Item2;
            bool parented = item.transform.parent != null;
            bool fresh = item.GetComponent<FreshItemDrop>() != null;
            Line("item start " + Side() +
                 " res=" + item.id +
                 " registered=" + reg +
                 " sync=" + sync +
                 " fresh=" + fresh +
                 " cond=" + item.condition.ToString("0.###") +
                 " living=" + ScavPlayer.AllLivingPlayers.Count +
                 " nearest2=" + nearest.ToString("0") +
                 " parent=" + parented);
        }

        private static void OnBuildingUpdate(BuildingEntity __instance)
        {
            // This runs every frame for every building, so it leaves before any work when there is
            // nothing to check.
            if (!On || !Net.IsRunning || __instance == null) return;
            int key = __instance.GetInstanceID();
            // At or above half health the entry is dropped, so a later dip is logged again. Trace:
            // 0.6 removes it, 0.4 logs, 0.3 is skipped, 0.7 removes it, and 0.2 logs again.
            if (BuildingEntityGetters.GetHealth(__instance) >= 0.5f) { _logged.Remove(key); return; }
            if (_logged.ContainsKey(key)) return;
            // Past 300 entries the whole map is cleared, so buildings still below half may be
            // logged a second time.
            if (_logged.Count > 300) _logged.Clear();
            _logged[key] = 1;
            // Opens the item watch window, so items that start in the next three seconds are
            // traced.
            Arm();
            // Only the label differs by side. The prefix returns void, so the original Update runs
            // either way.
            Line((Net.IsClient ? "update skip " : "update run ") + Side() + " " + Building(__instance));
        }
    }
}
