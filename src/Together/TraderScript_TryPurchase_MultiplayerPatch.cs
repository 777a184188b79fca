using UnityEngine;

namespace Together;

/// <summary>A purchase as the host runs it for the body that bought: paid from what it gave the trader.</summary>
public static class TraderScript_TryPurchase_MultiplayerPatch
{
    /// <summary>
    /// The offer is paid from the value the actor gave this trader; the item appears at the actor.
    /// Returns the new item, or null when the offer is gone or not paid for.
    /// </summary>
    public static Item TryPurchase_rewritten(TraderScript trader, TraderItem item, Body actor)
    {
        if (trader == null || item == null || actor == null || item.bought)
        {
            return null;
        }
        if (trader.valueGiven < item.value)
        {
            return null;
        }
        GameObject go = Utils.Create(item.id, actor.transform.position, 0f);
        Item bought = go != null ? go.GetComponent<Item>() : null;
        if (bought == null)
        {
            return null;
        }
        trader.valueGiven -= item.value;
        item.bought = true;
        return bought;
    }
}
