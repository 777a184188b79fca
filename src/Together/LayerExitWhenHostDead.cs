using System.Reflection.Emit;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together;

internal static class LayerExitWhenHostDead
{
    [CTPostInit]
    public static void Register()
    {
        ServerMain.ServerCustomCommandsDict["layer_continue"] = (plr, _, __) => Accept(plr, false);
        ServerMain.ServerCustomCommandsDict["layer_save"] = (plr, _, __) => Accept(plr, true);
    }

    /// <summary>
    /// Returns true once it has hidden the panel itself; false, with the host body alive or no
    /// world, leaves the panel alone.
    /// </summary>
    public static bool ClientAsk(WorldGeneration world, bool save)
    {
        if (!ServerMain.HostBodyIsDead() || world == null)
            return false;
        // On the ascent layer the panel is only hidden and no command is sent.
        if (FullgameWorldCompat.IsAscentLayer())
        {
            world.savePanel.SetActive(false);
            return true;
        }
        // The server gets the command only when this player is at the exit and enough players are
        // there too.
        if (ServerMain.LocalPlayerAtLayerExit() && ServerMain.CheckIfEnoughPeopleAreAtLayerFinish())
        {
            var w = Multiplayer.CreateNamedWriter("CustomCommand");
            w.Put(save ? "layer_save" : "layer_continue");
            Net.Client_Send(DeliveryMethod.ReliableOrdered, w);
        }
        else
        {
            PlayerCamera.main.DoAlert(Lang.Get("layerfinish_not_enough_plrs"), false);
        }
        world.savePanel.SetActive(false);
        return true;
    }

    private static void Accept(ScavPlayer plr, bool save)
    {
        // The host checks what ClientAsk checked: its own body is dead, the sender is at the exit and
        // enough players are there; a layer being built takes no command.
        WorldGeneration world = WorldGeneration.world;
        if (plr == null || world == null || world.doingRegen || world.generatingWorld || !world.worldExists)
            return;
        if (!ServerMain.HostBodyIsDead() || FullgameWorldCompat.IsAscentLayer())
            return;
        if (!plr.finishedLayer || !ServerMain.CheckIfEnoughPeopleAreAtLayerFinish())
            return;
        Multiplayer.DoMultiplayerStatusMessageLog($"{plr.playerName} chose to {(save ? "save and exit" : "continue")} for the dead host");
        world.savePanel.SetActive(false);
        if (save)
            world.SaveAndExit();
        else
            world.ContinueRun();
    }
}

/// <summary>On a client the panel's Continue never builds the layer itself: with the host dead it asks the host.</summary>
[HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.ContinueRun))]
internal static class WorldGeneration_ContinueRun_DeadHostPatch
{
    private static bool Prefix(WorldGeneration __instance)
    {
        if (!Net.IsClient)
            return true;
        LayerExitWhenHostDead.ClientAsk(__instance, false);
        return false;
    }
}
