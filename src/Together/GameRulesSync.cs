using System.Collections.Generic;
using LiteNetLib;
using Newtonsoft.Json;

namespace Together;

/// <summary>
/// A welcomed client asks for the host's rules and takes them as its own (what the rules decide on its side reads
/// them); a run whose achievements a cheat already turned off tells the joiner so.
/// </summary>
internal static class GameRulesSync
{
    [CTPostInit]
    private static void Register()
    {
        Multiplayer.RegisterCustomServerReceiver("Rules", (plr, _) =>
        {
            var w = Multiplayer.CreateNamedWriter("Rules");
            w.Put(JsonConvert.SerializeObject(Multiplayer.rules));
            Net.Server_SendTo(DeliveryMethod.ReliableOrdered, w, plr.playerId);
            if (SteamManager.disableAchievements) AchievementBreakSync.Server_Broadcast(true, new List<knetid> { plr.playerId });
        });
        Multiplayer.RegisterCustomClientReceiver("Rules", r => Multiplayer.rules = JsonConvert.DeserializeObject<MultiplayerGameRules>(r.GetString()));
    }

    /// <summary>A client, once welcomed, asks the host for its rules.</summary>
    internal static void Client_Ask() => Net.Client_Send(DeliveryMethod.ReliableOrdered, Multiplayer.CreateNamedWriter("Rules"));
}
