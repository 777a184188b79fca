/*
 * Ticks headpat sessions each frame and draws the menu opened on another player's body:
 * HeadpatSession draws first, then, while interaction_menu_target_body is set, a centered 200 by
 * 120 box with the target's name and headpat, piggyback and close buttons.
 */
using UnityEngine;

namespace Together;

public partial class UIInGame
{
    private void LateUpdate() => HeadpatSession.Tick();

    private void OnGUI()
    {
        using var charged = FindTheBugInator.Time(FindTheBugInator.Ui);
        HeadpatSession.Draw();
        NetBody target = interaction_menu_target_body;
        if (target == null) return;
        // The menu closes itself once the target's body is gone or networking stops.
        if (target.body == null || !Net.IsRunning) { StopPlayerInteractionMenu(); return; }

        GUILayout.BeginArea(new Rect(Screen.width * 0.5f - 100f, Screen.height * 0.5f - 60f, 200f, 120f), GUI.skin.box);
        GUILayout.Label(target.plr != null ? target.plr.playerName : target.bodyName);
        if (GUILayout.Button(Lang.Get("interact_headpat")))
        {
            if (NetBody.TryGetLocalNetBody(out NetBody self)) HeadpatSession.Request(self, target);
            // The menu closes after a choice even when no local body was found.
            StopPlayerInteractionMenu();
        }
        if (GUILayout.Button(Lang.Get("interact_piggyback")))
        {
            if (NetBody.TryGetLocalNetBody(out NetBody self)) NetBody.RequestPiggyback(self, target);
            StopPlayerInteractionMenu();
        }
        if (GUILayout.Button(Lang.Get("close"))) StopPlayerInteractionMenu();
        GUILayout.EndArea();
    }
}
