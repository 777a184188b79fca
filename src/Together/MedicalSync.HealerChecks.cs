using UnityEngine;

namespace Together;

public partial class MedicalSync
{
    /// <summary>
    /// The host's check of a healer's request to use an item on a limb of a body: the healer is a living
    /// player near the body, the limb exists and the item is known and in the healer's hands.
    /// </summary>
    public static bool Server_CheckCanHealerUseItemForLimb(knetid healerId, knetid bodyId, byte limbIndex, knetid syncId, out ScavPlayer healer, out NetBody body, out SyncInfo sync)
    {
        body = null;
        sync = null;
        if (!ScavPlayer.TryGetPlayerFromClientId(healerId, out healer) || healer.body == null || !healer.body.alive) return false;
        if (!NetBody.TryGetNetBodyFromId(bodyId, out body) || body.body == null || body.body.limbs == null || limbIndex >= body.body.limbs.Length) return false;
        if (Vector2.Distance(healer.body.transform.position, body.body.transform.position) > SharedMain.max_player_interaction_distance)
        {
            log.serverdeny($"{healer} used an item on {body} from too far away");
            return false;
        }
        if (!NetObjectRegistry.TryGetSyncInfo(syncId, out sync) || sync == null || sync.item == null) return false;
        if (!healer.body.HoldingItem(sync.item))
        {
            log.serverdeny($"{healer} used an item on {body} that is not in their hands");
            return false;
        }
        return true;
    }
}
