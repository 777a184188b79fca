/*
 * Harmony patches route the trader's Move, Threaten, Hug, Haggle and Recruit actions through
 * TraderCommit. Each prefix lets TraderCommit.LetStock decide whether the vanilla method runs. On
 * the host, each server receiver reads one trader knetid and checks the request with
 * TraderSync.Server_TraderInteractionCheck. If the check passes, it submits the op with the
 * player's body. If it fails, it publishes the trader's state back to that client. Move, Threaten
 * and Hug also rewrite their IL through BodyGetterOverrider.TranspileAll.
 */
using CasualtiesTogetherUtils;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using Unity.VisualScripting;
using UnityEngine;

namespace Together;

/// Wire the rest of the trader's menu onto the commit protocol. Move,
/// Threaten and Hug each go through TraderCommit. The host handles a
/// client's request in a server receiver. A refused request gets the
/// trader's current state published back to the sender.
[HarmonyPatch(typeof(TraderScript), nameof(TraderScript.AskToMove))]
public static class TraderScript_AskToMove_MultiplayerPatch
{
    /// <summary>
    /// A false return from LetStock makes Harmony skip the vanilla AskToMove.
    /// </summary>
    private static bool Prefix(TraderScript __instance)
    {
        return TraderCommit.LetStock(__instance, TraderCommit.Op.Move);
    }

    /// <summary>
    /// Harmony runs postfixes even when the prefix skipped the original, so the host attaches the
    /// tracker whether or not the move ran.
    /// </summary>
    private static void Postfix(TraderScript __instance)
    {
        /// Host only: make sure the trader carries its tracker.
        if (Net.IsRunning && !Net.IsClient)
            __instance.GetOrAddComponent<TrackerTrader>();
    }

    /// <summary>
    /// The payload is a single knetid that names the trader.
    /// </summary>
    [ServerReceiver(NetmsgId.SERVER_TraderAskToMove)]
    static void Server_TraderAskToMove(knetid clientId, NetDataReader reader)
    {
        reader.Get(out knetid traderid);
        // If the check fails and the trader id is unknown or has no trader, nothing is sent back.
        if (TraderSync.Server_TraderInteractionCheck(
                clientId, traderid, "AskToMove",
                out ScavPlayer player, out SyncInfo trader, out _))
            TraderCommit.Submit(TraderCommit.Op.Move, player.body, trader);
        else if (NetObjectRegistry.TryGetSyncInfo(traderid, out trader) &&
                trader.trader != null)
            TraderCommit.PublishTo(trader.trader, clientId);
    }

    /// <summary>
    /// The same TraderScript-keyed rewrite is applied to Threaten, TryHug and PromptResponse.
    /// </summary>
    public static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, ILGenerator generator,
            MethodBase __originalMethod)
    {
        return BodyGetterOverrider.TranspileAll(instructions, generator,
            __originalMethod.DeclaringType);
    }
}

[HarmonyPatch(typeof(TraderScript), nameof(TraderScript.Threaten))]
public static class TraderScript_Threaten_MultiplayerPatch
{
    public static bool Prefix(TraderScript __instance)
    {
        return TraderCommit.LetStock(__instance, TraderCommit.Op.Threaten);
    }

    /// <summary>
    /// This also runs when the prefix skipped vanilla Threaten, so the host announces on every
    /// Threaten call.
    /// </summary>
    public static void Postfix(TraderScript __instance)
    {
        /// Include the fresh threaten-menu focus/hostility state.
        if (Net.IsRunning && !Net.IsClient)
            __instance.GetOrAddComponent<TrackerTrader>()
                .Server_AnnounceTraderReputationState();
    }

    [ServerReceiver(NetmsgId.SERVER_TraderThreaten)]
    static void Server_TraderThreaten(knetid clientId, NetDataReader reader)
    {
        reader.Get(out knetid traderid);
        if (TraderSync.Server_TraderInteractionCheck(
                clientId, traderid, "Threaten",
                out ScavPlayer player, out SyncInfo trader, out _))
            TraderCommit.Submit(TraderCommit.Op.Threaten, player.body, trader);
        else if (NetObjectRegistry.TryGetSyncInfo(traderid, out trader) &&
                trader.trader != null)
            TraderCommit.PublishTo(trader.trader, clientId);
    }

    public static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, ILGenerator generator,
            MethodBase __originalMethod)
    {
        return BodyGetterOverrider.TranspileAll(instructions, generator,
            __originalMethod.DeclaringType);
    }
}

[HarmonyPatch(typeof(TraderScript), nameof(TraderScript.TryHug))]
public static class TraderScript_TryHug_MultiplayerPatch
{
    /// <summary>
    /// Reputation is captured before LetStock, so __state holds it whether or not vanilla TryHug
    /// runs.
    /// </summary>
    public static bool Prefix(TraderScript __instance, ref float __state)
    {
        __state = __instance.reputation;
        return TraderCommit.LetStock(__instance, TraderCommit.Op.Hug);
    }

    public static void Postfix(TraderScript __instance, ref float __state)
    {
        if (!Net.IsRunning || Net.IsClient)
            return;
        var trackerTrader = __instance.GetOrAddComponent<TrackerTrader>();
        // The two reputation tests together mean reputation fell. For example, going from 50 to 45
        // with hostility below 100 and a remote focused player makes the host resend that player's
        // state. A rise, or no change, sends nothing.
        if (__instance.hostility != 100f && __state != __instance.reputation &&
                __instance.reputation <= __state &&
                !CasualtiesTogetherUtils.Util.IsBodyLocal(trackerTrader.focused_body) &&
                trackerTrader.focused_body.TryGetNetPlayer(out ScavPlayer player))
            player.Server_RemindPlayersCurrentState(true, true);
        /// Include the fresh threaten-menu focus/hostility state.
        trackerTrader.Server_AnnounceTraderReputationState();
    }

    /// <summary>
    /// This has the same flow as the Move receiver, under the "Hug" interaction name.
    /// </summary>
    [ServerReceiver(NetmsgId.SERVER_TraderTryHug)]
    static void Server_TraderTryHug(knetid clientId, NetDataReader reader)
    {
        reader.Get(out knetid traderid);
        if (TraderSync.Server_TraderInteractionCheck(
                clientId, traderid, "Hug",
                out ScavPlayer player, out SyncInfo trader, out _))
            TraderCommit.Submit(TraderCommit.Op.Hug, player.body, trader);
        else if (NetObjectRegistry.TryGetSyncInfo(traderid, out trader) &&
                trader.trader != null)
            TraderCommit.PublishTo(trader.trader, clientId);
    }

    public static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, ILGenerator generator,
            MethodBase __originalMethod)
    {
        return BodyGetterOverrider.TranspileAll(instructions, generator,
            __originalMethod.DeclaringType);
    }
}

[HarmonyPatch(typeof(TraderScript), nameof(TraderScript.TryHaggle))]
public static class TraderScript_TryHaggle_MultiplayerPatch
{
    /// <summary>
    /// Haggle has no postfix or transpiler; only the prefix gate applies.
    /// </summary>
    public static bool Prefix(TraderScript __instance) => TraderCommit.LetStock(__instance, TraderCommit.Op.Haggle);

    [ServerReceiver(NetmsgId.SERVER_TraderHaggle)]
    static void Server_TraderHaggle(knetid clientId, NetDataReader reader) => Server_TraderOp(TraderCommit.Op.Haggle, clientId, reader);

    /// <summary>
    /// Same shape as the Move receiver, using the given op (Haggle, Recruit).
    /// </summary>
    internal static void Server_TraderOp(TraderCommit.Op op, knetid clientId, NetDataReader reader)
    {
        reader.Get(out knetid traderid);
        if (TraderSync.Server_TraderInteractionCheck(
                clientId, traderid, op.ToString(),
                out ScavPlayer player, out SyncInfo trader, out _))
            TraderCommit.Submit(op, player.body, trader);
        else if (NetObjectRegistry.TryGetSyncInfo(traderid, out trader) &&
                trader.trader != null)
            TraderCommit.PublishTo(trader.trader, clientId);
    }
}

[HarmonyPatch(typeof(TraderScript), nameof(TraderScript.Recruit))]
public static class TraderScript_Recruit_MultiplayerPatch
{
    /// <summary>
    /// Recruit reuses the Haggle class's Server_TraderOp, so both ops share one receiver flow.
    /// </summary>
    public static bool Prefix(TraderScript __instance) => TraderCommit.LetStock(__instance, TraderCommit.Op.Recruit);

    [ServerReceiver(NetmsgId.SERVER_TraderRecruit)]
    static void Server_TraderRecruit(knetid clientId, NetDataReader reader) =>
        TraderScript_TryHaggle_MultiplayerPatch.Server_TraderOp(TraderCommit.Op.Recruit, clientId, reader);
}
