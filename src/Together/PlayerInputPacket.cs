/*
 * Holds one tick of player input. CollectInput fills it from devices, UI state and the camera. On
 * the server, ValidateInput corrects it against the ScavPlayer's state. SetInput then writes it
 * into the BasePlayer sync vars, which ApplyInput later copies onto the ScavPlayer. The fields
 * match the BasePlayer sync vars except for the minigame and mute values.
 */
using CasualtiesTogetherUtils;
using LiteEntitySystem;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Together;
public struct PlayerInputPacket {
	public SByteScalarVec2 Move;
    public Vector2 LookPos;
    public Vector2_4byte_512 CameraPos;
    public ShortScalarVec2 CursorPos;
    public bool IsInPauseMenu;
    public bool IsInConsole;
    public bool IsWindowFocused;
    public bool IsChatFocused;
    public bool IsInCraftingMenu;
    public bool IsInTradingMenu;
    public bool ButtonAttack;
    public bool ButtonIteminteract;
    public knetid WoundviewTargetNetBodyId;
    public knetid DragItemId;
    public bool IsInInventory;

    /// <summary>
    /// Move keeps its previous value when there is no local net body. DragItemId and
    /// WoundviewTargetNetBodyId stay unchanged when there is no local player.
    /// </summary>
    public void CollectInput() {
        if (ScavPlayer.TryGetLocalNetBody(out NetBody local_nb)) {
            Move = (SByteScalarVec2)local_nb.body.moveDir;
        }
        LookPos = Util.GetCursorWorldPos();
        CameraPos = (Vector2_4byte_512)(Vector2)Camera.main.transform.position;
        Vector2 cursor = Util.GetCursorPos();
        Vector2 resolution = Util.GetResolution();
        // The cursor is centered and scaled by screen height, so y spans -1 to 1 and x scales with
        // aspect ratio. For example, at 1920x1080 a cursor at (1920,540) becomes (960,0), then
        // (0.889,0), then (1.778,0).
        cursor -= resolution * .5f;
        cursor /= resolution.y;
        cursor *= 2;

        CursorPos = (ShortScalarVec2)cursor;
        IsInConsole = Con.IsConsoleOpen();
        IsWindowFocused = Application.isFocused;
        IsChatFocused = Chat.CHAT_textbox_input_focused;
        IsInCraftingMenu = Util.IsInCraftingMenu();
        IsInTradingMenu = Util.IsInTradingMenu();
		IsInInventory = PlayerCamera.main != null && PlayerCamera.main.radialOpen;
        IsInPauseMenu = Util.IsInPauseMenu() || UIMainMenu.IsOpen();
        // Attack counts as not held while a HeadpatSession is open.
        ButtonAttack = Input.GetKey(KeyBinds.GetBind("attack")) && !HeadpatSession.Open;
        ButtonIteminteract = Input.GetKey(KeyBinds.GetBind("iteminteract"));

        if (ScavPlayer.LocalPlayer != null) {
            if (PlayerCamera.main != null) {
                if (Util.IsInWoundView() && WoundView.view != null && WoundView.view.body != null && WoundView.view.body.TryGetNetBody(out NetBody nb) && nb.syncBody != null) {
                    WoundviewTargetNetBodyId = nb.netId;
                } else {
                    WoundviewTargetNetBodyId = (knetid)0;
                }
                // The drag id is read whenever a camera exists, even outside wound view.
                DragItemId = AnyObjectNetId.GetNetId(PlayerCamera.main.dragItem).netId;
            } else {
                DragItemId = (knetid)0;
                WoundviewTargetNetBodyId = (knetid)0;
            }
        }
    }
    /// <summary>
    /// Modifies the packet in place. Run it on the server before SetInput.
    /// </summary>
    public void ValidateInput(ScavPlayer plr) {
        // A non-finite look position is reset to zero before clamping.
        if (!LookPos.IsFinite()) {
            LookPos = Vector2.zero;
        }
        // A moving body forces the window to focused, chat to unfocused and trading to off,
        // whatever the client sent.
        if (plr.body != null && plr.body.moveDir != Vector2.zero) {
            IsWindowFocused = true;
            IsChatFocused = false;
            IsInTradingMenu = false;
        }
        if (plr.IsConscious()) {
            Vector2 plr_body_pos = plr.netBody.position;
            Vector2 plr_view_dist = new Vector2(50, 30);
            // The box is ±50 by ±30 around the body. For example, with the body at (0,0), a
            // LookPos of (80,-40) becomes (50,-30).
            LookPos = LookPos.Clamp(plr_body_pos - plr_view_dist, plr_body_pos + plr_view_dist);
			if (DragItemId != (knetid)0) {
                // The drag is dropped if the item is unknown or the body cannot reach it within
                // 20.
                if (!ItemSync.TryGetItem(DragItemId, out _, out Item dragitem) || !plr.IsConscious() || !ItemSync.CheckIfBodyReachThisItem(dragitem, plr.body, 20, false)) {
                    DragItemId = (knetid)0;
                }
            }
            if (WoundviewTargetNetBodyId != (knetid)0) {
                // The wound-view target is dropped if there is no body, the id does not resolve,
                // or the distance check at 30 fails.
                if (plr.body == null || !NetBody.TryGetNetBodyFromId(WoundviewTargetNetBodyId, out NetBody netBody) || !KM.DistanceCheck(netBody, plr.body,30)) {
                    WoundviewTargetNetBodyId = (knetid)0;
                }
            }
        } else {
            // An unconscious player cannot trade, drag or hold a wound-view target.
            IsInTradingMenu = false;
            DragItemId = (knetid)0;
            WoundviewTargetNetBodyId = (knetid)0;
        }
    }
    /// <summary>
    /// Copies every field, so values ValidateInput left alone pass through unchanged.
    /// </summary>
    public void SetInput(BasePlayer plr) {
        plr.Move.Value = Move;
        plr.LookPos.Value = LookPos;
        plr.CameraPos.Value = CameraPos;
        plr.CursorPos.Value = CursorPos;
        plr.IsInPauseMenu.Value = IsInPauseMenu;
        plr.IsInConsole.Value = IsInConsole;
        plr.IsWindowFocused.Value = IsWindowFocused;
        plr.IsChatFocused.Value = IsChatFocused;
        plr.IsInCraftingMenu.Value = IsInCraftingMenu;
        plr.IsInTradingMenu.Value = IsInTradingMenu;
        plr.IsInInventory.Value = IsInInventory;
        plr.ButtonAttack.Value = ButtonAttack;
        plr.ButtonIteminteract.Value = ButtonIteminteract;
        plr.WoundviewTargetNetBodyId.Value = WoundviewTargetNetBodyId;
        plr.DragItemId.Value = DragItemId;
    }
}
