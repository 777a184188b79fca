using System.Collections.Generic;
using HarmonyLib;

namespace Together;

/// <summary>
/// A trader greets each player once. The host decides the greeting (it rolls the trader's mood); a
/// client's own call is left out and the greeting arrives with the trader's snapshot.
/// </summary>
[HarmonyPatch(typeof(TraderScript), nameof(TraderScript.MeetPlayer))]
public static class TraderScript_MeetPlayer_MultiplayerPatch
{
    private static readonly Dictionary<int, HashSet<int>> Met = new();

    private static bool Prefix() => !Net.IsRunning || Net.IsServer;

    /// <summary>Host: the trader meets this body now unless it met it before.</summary>
    public static void EnsureFirstMeet(TraderScript trader, Body body)
    {
        if (trader == null || body == null)
        {
            return;
        }
        int id = trader.GetInstanceID();
        if (!Met.TryGetValue(id, out HashSet<int> bodies))
        {
            bodies = new HashSet<int>();
            Met[id] = bodies;
        }
        if (!bodies.Add(body.GetInstanceID()))
        {
            return;
        }
        trader.MeetPlayer();
    }
}
