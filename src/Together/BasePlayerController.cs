/*
 * Drives a non-host player's BasePlayer from PlayerInputPacket. Each visual frame it fills the
 * pending input from local devices. Before each controlled update, the server validates the packet
 * and publishes it to the sync vars, and every side applies it to the ScavPlayer.
 */
using LiteEntitySystem;
using UnityEngine;

namespace Together;
public class BasePlayerController : HumanControllerLogic<PlayerInputPacket, BasePlayer> {
    public BasePlayerController(EntityParams entityParams) : base(entityParams) {
    }
    protected override void Update() {
        base.Update();
    }
    protected override void VisualUpdate() {
        if (ControlledEntity == null) {
            return;
        }
        ModifyPendingInput().CollectInput();
    }
    /// <summary>
    /// Nothing is applied until the ScavPlayer exists. Clients apply CurrentInput directly, without
    /// validating or publishing it.
    /// </summary>
    protected override void BeforeControlledUpdate() {
        base.BeforeControlledUpdate();
        if (ControlledEntity == null) {
            return;
        }
        if (ControlledEntity.player != null) {
            if (Net.IsServer) {
                CurrentInput.ValidateInput(ControlledEntity.player);
                CurrentInput.SetInput(ControlledEntity);
            }
            ControlledEntity.ApplyInput();
        }
    }
}
