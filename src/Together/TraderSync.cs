using System.Collections.Generic;
using CasualtiesTogether;
using CasualtiesTogetherUtils;
using HarmonyLib;
using Unity.VisualScripting;
using UnityEngine;

namespace Together
{
    /// <summary>
    ///     Multiplayer traders. The world is server authoritative, so trader requests
    ///     are checked on the host and the trader state is pushed to the clients.
    /// </summary>
    public class TraderSync : CasualtiesTogetherSingleton
    {
        /// <summary>
        ///     The common door in front of every trader sync. Finds the conscious player
        ///     the request belongs to, resolves the trader by its registry id and checks
        ///     that the two are close enough. Logs a deny on any miss.
        /// </summary>
        public static bool Server_TraderInteractionCheck(knetid plrid, knetid traderid,
            in string interaction_name_for_log,
            out ScavPlayer plr,
            out SyncInfo trader_si, out TrackerTrader trader_tracker)
        {
            Body plrBody;
            // The checks short-circuit in order, so trader_si.trader is only read once IsTrader
            // has passed. The body and the trader must be within 20 units of each other.
            if (ScavPlayer.TryGetPlayerAndBodyFromClientId(plrid, out plr, out plrBody)
                && plrBody.conscious
                && NetObjectRegistry.TryGetSyncInfoLive(traderid, out trader_si)
                && trader_si.IsTrader()
                && KM.DistanceCheck(in plrBody, in trader_si, 20f))
            {
                // Adds the tracker the first time a trader passes this check, then reuses it.
                trader_tracker = trader_si.trader.GetOrAddComponent<TrackerTrader>();

                if (DebugHelp._DEV_VISUALISE_NET_EVENTS)
                {
                    DebugHelp.OnNetEvent(trader_tracker.transform.position,
                        $"S: trader {interaction_name_for_log} - {plr.playerName} -> {trader_si}");
                }

                return true;
            }

            log.serverdeny($"trader {traderid} {interaction_name_for_log} for {plr}");

            // Out parameters need a value on every path, so the deny path returns null for both
            // trader outputs.
            trader_si = null;
            trader_tracker = null;
            return false;
        }

        /// <summary>How often the host pushes the traders in range to each client, in seconds.</summary>
        private const float SendInterval = 1f;
        private float nextSend;

        private void Update()
        {
            if (!Net.IsServer || Time.unscaledTime < nextSend) return;
            nextSend = Time.unscaledTime + SendInterval;
            foreach (knetid clientId in ServerMain.AllClientIdsExceptHost) SendTraderState(clientId);
        }

        /// <summary>
        ///     Host side. Pushes the state of every trader in range of the given
        ///     client's body. Distant traders are skipped.
        /// </summary>
        internal static void SendTraderState(knetid clientId)
        {
            // Clients never push trader state, and a zero client id is skipped.
            if (Net.IsClient || (ushort)clientId == 0)
            {
                return;
            }

            Body playerBody;
            if (!ScavPlayer.TryGetPlayerAndBodyFromClientId(clientId, out _, out playerBody) || playerBody == null)
            {
                return;
            }

            Vector2 at = playerBody.transform.position;

            int sent = 0;
            int culled = 0;

            foreach (SyncInfo si in NetObjectRegistry.SyncRegistry.Values)
            {
                if (si == null || si.go == null || si.IsDestroyed
                    || !si.IsTrader() || si.trader == null)
                {
                    continue;
                }

                // Only traders that pass InRange against the body's position are published. The
                // rest are counted as culled and get nothing.
                if (!TraderCommit.InRange(si.trader.transform.position, at))
                {
                    culled++;
                    continue;
                }

                sent++;
                TraderCommit.PublishTo(si.trader, clientId);
            }
        }
    }

    [HarmonyPatch(typeof(TraderScript), "DoRest")]
    internal static class TraderScript_DoRest_MultiplayerPatch
    {
        /// <summary>
        /// Returning false from a Harmony prefix skips the original DoRest, so LetStock decides
        /// whether the rest happens at all.
        /// </summary>
        private static bool Prefix(TraderScript __instance)
        {
            return TraderCommit.LetStock(__instance, TraderCommit.Op.Rest);
        }
    }

    /// <summary>
    ///     The host broadcasts the hostility of each trader so every client stays in
    ///     step. On clients the received value is kept here, put back before a local
    ///     step and capped at the host's value afterwards.
    /// </summary>
    internal static class TraderWindup
    {
        private static readonly Dictionary<int, float> Shown = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> Target = new Dictionary<int, float>();

        internal static void Note(TraderScript trader, float incoming)
        {
            if (trader == null)
            {
                return;
            }

            // Only clients record the value. On the host the dictionaries stay empty, so Before
            // and After return at once.
            if (Net.IsClient)
            {
                int id = trader.GetInstanceID();
                Target[id] = incoming;
                Shown[id] = incoming;
            }

            trader.hostility = incoming;
        }

        internal static void Before(TraderScript trader)
        {
            if (!Net.IsClient || trader == null)
            {
                return;
            }

            // The local step starts from the last value shown, not from whatever game code left in
            // the field. Without a received value the field is left as it is.
            if (Shown.TryGetValue(trader.GetInstanceID(), out float shown))
            {
                trader.hostility = shown;
            }
        }

        internal static void After(TraderScript trader)
        {
            if (!Net.IsClient || trader == null)
            {
                return;
            }

            int id = trader.GetInstanceID();
            float answered = trader.hostility;

            // a local step never goes above the host's value
            if (Target.TryGetValue(id, out float target) && answered > target)
            {
                answered = target;
            }

            // Example: the host sent 0.6. A local step that rose to 0.8 is stored as 0.6. One that
            // fell to 0.4 stays 0.4 and is where the next Before starts.
            Shown[id] = answered;
            trader.hostility = answered;
        }
    }
}
