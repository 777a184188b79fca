using Unity.VisualScripting;
using UnityEngine;

namespace Together;

/// <summary>
/// Rides along a trader: its registry entry, the body it deals with (vanilla stat and skill checks read
/// the body getter, which this tracker's overrider answers) and the trader the local menu was opened for.
/// </summary>
public class TrackerTrader : BaseComponentTracker<TraderScript>
{
    /// <summary>The trader whose menu the local player opened last.</summary>
    public static TraderScript currentTrader;

    /// <summary>The body the trader deals with: the one its body getter answers (vanilla checks read it).</summary>
    public Body focused_body
    {
        get => bgo != null ? bgo.body : null;
        set { if (bgo != null) bgo.body = value; }
    }
    public bool received_their_inv;
    public BodyGetterOverrider bgo;
    public BuildingEntity build;

    private SyncInfo _si;
    private bool _deathGuiltClaimed;

    /// <summary>The trader's registry entry, looked up again while it has none.</summary>
    public SyncInfo si
    {
        get
        {
            if (_si == null || _si.IsDestroyed)
            {
                NetObjectRegistry.TryGetSyncInfo(gameObject, out _si);
            }
            return _si;
        }
    }

    protected override void TrackerAwake()
    {
        bgo = this.GetOrAddComponent<BodyGetterOverrider>();
        build = GetComponent<BuildingEntity>();
    }

    /// <summary>The nearest living body to a point, or null.</summary>
    public static Body ClosestLiving(Vector2 pos)
    {
        NetBody nb = NetBody.GetNearestBody(pos, true, false).nb;
        return nb != null ? nb.body : null;
    }

    /// <summary>Host: re-sends the trader's reputation, hostility and stock to the clients near it.</summary>
    public void Server_AnnounceTraderReputationState()
    {
        if (!Net.IsServer || og == null) return;
        TraderCommit.Publish(og);
    }

    /// <summary>
    /// Once the trader is dead, the guilt of its death goes to the body it was dealing with, not to
    /// whichever body happens to be nearest when vanilla hands it out.
    /// </summary>
    public void ClaimDeathGuilt()
    {
        if (_deathGuiltClaimed || og == null || !og.dead) return;
        _deathGuiltClaimed = true;
        if (focused_body != null && bgo != null)
        {
            bgo.body = focused_body;
        }
    }
}
