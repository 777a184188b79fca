using LiteEntitySystem;
using UnityEngine;

namespace Together;

/// <summary>The host's world state that every client follows (one entity for the session).</summary>
public class ServerWorldStateSingleton : EntityLogic
{
    /// <summary>Where the host's shuttle door is, so clients open the same door.</summary>
    public SyncVar<Vector2> shuttleDoorPosition;

    public ServerWorldStateSingleton(EntityParams entityParams) : base(entityParams) { }

    protected override void OnConstructed()
    {
        base.OnConstructed();
        ClientMain.ServerWorldState = this;
    }

    protected override void OnDestroy()
    {
        if (ClientMain.ServerWorldState == this) ClientMain.ServerWorldState = null;
    }

    /// <summary>The ambient light of the host's run settings.</summary>
    public SyncVar<float> ambientLightIntensity;

    /// <summary>The depth of the host's layer, which a client's world takes when its generation finishes or the host's changes.</summary>
    public SyncVar<int> layerDepth;

    protected override void RegisterRPC(ref RPCRegistrator r)
    {
        base.RegisterRPC(ref r);
        r.BindOnChange(this, ref layerDepth, _ => WorldMP.TakeHostLayerDepth());
        r.BindOnChange(this, ref shuttleDoorPosition, _ => TakeHostShuttleDoor());
    }

    /// <summary>A client's start shuttle, loaded before the host's door arrived, moves to where the host has it.</summary>
    void TakeHostShuttleDoor()
    {
        ShuttleStartOpen shuttle = UnityEngine.Object.FindObjectOfType<ShuttleStartOpen>();
        if (Net.IsClient && shuttle != null) shuttle.transform.position = shuttleDoorPosition.Value;
    }

    /// <summary>The host follows its own world's depth and its run settings' ambient light (chosen in the menu after hosting began).</summary>
    protected override void Update()
    {
        if (WorldGeneration.world != null) layerDepth.Value = WorldGeneration.world.biomeDepth;
        ambientLightIntensity.Value = WorldGeneration_UpdateAmbientLight_MultiplayerPatch.GetRunSettingsAmbientLightIntensity();
    }
}
