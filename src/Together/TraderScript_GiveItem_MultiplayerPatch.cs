using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using Unity.VisualScripting;
using UnityEngine;

namespace Together;

/// Wire TraderScript.GiveItem: a sale goes through TraderCommit. The host
/// submits it directly; a client asks the host with the trader's and
/// item's sync ids. The original runs only inside a commit.
[HarmonyPatch(typeof(TraderScript), nameof(TraderScript.GiveItem))]
public static class TraderScript_GiveItem_MultiplayerPatch
{
    public static bool Prefix(TraderScript __instance, Item item)
    {
        // Inside a commit the original runs. This lets the commit's own GiveItem call go through
        // instead of submitting again.
        if (!Net.IsRunning || TraderCommit.Running)
            return true;
        TrackerTrader obj = __instance.GetOrAddComponent<TrackerTrader>();
        // The sale needs a trader with a nonzero sync id and an item with sync info. Without them
        // it is dropped: vanilla is skipped and nothing is sent.
        if (obj.si == null || (ushort)obj.si.syncId == 0 || item == null ||
                !ItemSync.TryGetSyncInfo(item, out SyncInfo si))
            return false;
        if (Net.IsServer) {
            // On the host the sale is made in the name of the camera's body. With no such body the
            // sale is dropped.
            if (PlayerCamera.main == null || PlayerCamera.main.body == null)
                return false;
            TraderCommit.SubmitSell(PlayerCamera.main.body, obj.si, si.syncId);
            return false;
        }
        // Message 200 carries the trader id, then the item id; Server_TraderSell reads them back
        // in that order.
        Multiplayer.Client_SendSimpleMessageToServer(
            (byte)NetmsgId.SERVER_TraderSell,
            (ushort)obj.si.syncId, (ushort)si.syncId, true);
        return false;
    }

    [ServerReceiver((byte)NetmsgId.SERVER_TraderSell)]
    private static void Server_TraderSell(knetid clientId, NetDataReader reader)
    {
        // The read order must match the send order in Prefix.
        reader.Get(out knetid traderId);
        reader.Get(out knetid itemId);
        if (TraderSync.Server_TraderInteractionCheck(
                clientId, traderId, "SellItem",
                out ScavPlayer player, out SyncInfo trader, out _))
            TraderCommit.SubmitSell(player.body, trader, itemId);
        else if (NetObjectRegistry.TryGetSyncInfo(traderId, out trader) &&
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

/// TraderScript.body resolves in this order:
/// - inside a host commit, the commit's actor;
/// - on a client, the local body;
/// - otherwise the closest living body, then the camera's body.
/// The choice is kept on the tracker's body overrider.
[HarmonyPatch(typeof(TraderScript), nameof(TraderScript.body),
    MethodType.Getter)]
internal static class TraderScript_get_body_MultiplayerPatch {
    private static void Postfix(TraderScript __instance, ref Body __result)
    {
        if (!Net.IsRunning)
            return;
        Body commitBody = TraderCommit.Actor;
        if (commitBody != null) {
            /// Inside a host commit the trader sees the commit's actor.
            __result = commitBody;
            return;
        }
        BodyGetterOverrider ov = __instance.GetOrAddComponent<TrackerTrader>().bgo;
        if (Net.IsClient) {
            Body local = CasualtiesTogetherUtils.Util.GetLocalBody();
            if (local != null) {
                ov.body = local;
                __result = local;
                return;
            }
        }
        Body near = TrackerTrader.ClosestLiving(__instance.transform.position);
        if (near != null)
            ov.body = near;
        else if (PlayerCamera.main != null)
            ov.body = PlayerCamera.main.body;
        __result = ov.body;
    }
}
