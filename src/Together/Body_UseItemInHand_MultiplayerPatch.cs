using CasualtiesTogetherUtils;
using HarmonyLib;
using Newtonsoft.Json;
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.SceneManagement;
using static Together.Multiplayer;

namespace Together;
/*
 * Prefix: the server uses the item as before. A client whose local body is conscious and
 * holds a usable item plays the use locally, and the postfix then announces it on RPC 150.
 * On the server, an item whose state fits in one byte sends its light mode after the use.
 */
[HarmonyPatch(typeof(Body), nameof(Body.UseItemInHand))]
public static class Body_UseItemInHand_MultiplayerPatch
{
    /// <summary>
    /// Set true in the prefix for the local body. The postfix clears it only on a client whose
    /// local body made the call.
    /// </summary>
    public static bool IsUsingItemInHand = false;
    private static bool _hostLight; private static ushort _hostLightId;
    /// <summary>
    /// Carries the client's predicted use from the prefix to the postfix of the same call.
    /// </summary>
    private static PendingUse _pending;
    private struct PendingUse { public bool on; public ushort item; public knetid body; }
    private const float StateHoldSeconds = 2f;
    /// <summary>
    /// True only while an unexpired hold exists and the incoming state differs from it. Returns
    /// false when nothing is held.
    /// </summary>
    internal static bool StaleState(ushort id, byte incoming)
    {
        if (!HeldState(id, out byte held)) return false;
        return incoming != held;
    }
    internal static void HoldState(ushort id, byte state)
    {
        // Id 0 is never held or announced.
        if (id == 0) return;
        StateHolds[id] = new StateHold { state = state, until = Time.realtimeSinceStartup + StateHoldSeconds };
    }
    internal static bool HeldState(ushort id, out byte state)
    {
        state = 0;
        if (!StateHolds.TryGetValue(id, out StateHold h)) return false;
        // Expired holds are removed when read, not on a timer.
        if (Time.realtimeSinceStartup >= h.until) { StateHolds.Remove(id); return false; }
        state = h.state; return true;
    }
    internal static void ClearHeldState(ushort id) { if (id != 0) StateHolds.Remove(id); }
    private static readonly System.Collections.Generic.Dictionary<ushort, StateHold> StateHolds = new();
    private struct StateHold { public byte state; public float until; }
    internal static void AnnouncePredictedUse(ushort itemId, knetid bodyNet)
    {
        // Only clients announce a predicted use.
        if (Net.IsServer || itemId == 0) return;
        if (ItemSync.TryGetItemSyncInfo((knetid)itemId, out SyncInfo isync) && isync != null)
        {
            isync.ArmPredictedUse();
            // hold the new state so a stale mirror cannot play the use a second time
            if (isync.item != null && isync.item.TryGetComponent(out CustomItemBehaviour hb) && ItemSync.CustomItemBehaviourStateCanBeJustByte(isync.item))
                HoldState(itemId, (byte)hb.state);
        }
        Client_SendSimpleMessageToServer((byte)NetmsgId.SERVER_UseItemInHand, itemId, (ushort)bodyNet, serverReliability: true);
    }
    public static bool Prefix(Body __instance)
    {
        if (HeadpatSession.Blocks(__instance)) return false;
        // Reset before the early returns so the postfix cannot send light mode left over from an
        // earlier call.
        _hostLight = false;

        if (!Util.IsWorldGenerated()) return false;                  // not in a game scene yet
        if (!Net.IsRunning) return true;                             // singleplayer: untouched

        Body body = __instance;
        _pending.on = false;

        if (!Util.IsBodyLocal(body)) return true;                    // not the player this machine drives

        if (body.conscious)
        {
            Item item = body.GetItem(body.handSlot);
            if (item != null && item.Stats != null && item.Stats.usable && item.Stats.usableWithLMB)
            {
                // Returning false skips the game's own use for this call.
                if (ItemSync.TooSpentToUse(item)) return false;
                if (CombatStuff.ItemIsUsedForAttacking(item) && NetObjectRegistry.TryGetSyncInfoOrRegister(item.gameObject, out SyncInfo syncInfo))
                {
                    syncInfo.SetIgnoreTimeForRoundTrip(0.3f);
                }

                
                else if (!Net.IsServer && !CombatStuff.ItemIsUsedForAttacking(item) &&
                    Util_MPExtensions.TryGetNetBody(body, out NetBody nb) && nb.IsLocal && ItemSync.TryGetSyncInfo(item, out SyncInfo isync))
                    { _pending.on = true; _pending.item = (ushort)isync.syncId; _pending.body = nb.netId; }
                else if (Net.IsServer && ItemSync.CustomItemBehaviourStateCanBeJustByte(item) && ItemSync.TryGetSyncInfo(item, out SyncInfo s2))
                { _hostLight = true; _hostLightId = (ushort)s2.syncId; }
            }
        }
        IsUsingItemInHand = true;
        return true;
    }
    public static void Postfix(Body __instance)
    {
        if (!Net.IsRunning) return;
        // Runs after the original, so the local use has already played before the server hears of
        // it.
        if (_pending.on) { AnnouncePredictedUse(_pending.item, _pending.body); _pending.on = false; }
        // Sent after the use so it carries the state the use produced.
        if (_hostLight) { _hostLight = false; if (ItemSync.TryGetItemSyncInfo((knetid)_hostLightId, out SyncInfo hs) && Util_MPExtensions.TryGetNetBody(__instance, out NetBody hnb)) SendLightMode(hs, hnb); }
        Body body = __instance;
        if (!Net.IsServer && Util.GetLocalBody() == body)
        {
            IsUsingItemInHand = false;
        }
    }

    /// <summary>The host writes the item's new state into its entity, held so a stale write cannot undo it.</summary>
    internal static void SendLightMode(SyncInfo si, NetBody user)
    {
        if (!Net.IsServer || si == null || si.item == null || !si.item.TryGetComponent(out CustomItemBehaviour cib)) return;
        si.specialdata1.Value = (byte)cib.state;
        HoldState((ushort)si.syncId, (byte)cib.state);
    }

    /// <summary>A client used the item in its hand: the host plays the same use on that body, if it holds the item, and acknowledges it.</summary>
    [ServerReceiver(NetmsgId.SERVER_UseItemInHand)]
    static void Server_UseItemInHand(knetid clientId, LiteNetLib.Utils.NetDataReader reader)
    {
        ushort itemId = reader.GetUShort();
        ushort bodyNet = reader.GetUShort();
        // Acknowledged whether the host plays it or not, so the client's ignore window ends after one round trip.
        using var ack = UseAck.After(clientId, (knetid)itemId);
        if (!ScavPlayer.TryGetPlayerAndNetBodyFromClientId(clientId, out ScavPlayer plr, out NetBody nb) || nb == null || nb.netId.id != bodyNet) return;
        if (!ItemSync.TryGetItem(itemId, out SyncInfo si, out Item item) || nb.body.GetItem(nb.body.handSlot) != item) return;
        nb.body.UseItemInHand();
    }
}
