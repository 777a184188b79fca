/*
 * Shows the lockpick sprite while a player is in either a LockpingMinigame or a KeypadMinigame,
 * with the sprite set once in Create.
 */
using System;
using UnityEngine;

namespace Together
{
    internal class LanrorexMP_CharacterStatusIcon_Lockpick : ICharacterStatusIcon
    {
        CharStatusVisuals visual;
        SpriteRenderer spr;

        Body body { get { return visual.body; } }
        NetBody npc { get { return visual.netbody; } }

        public bool AppearCondition()
        {
            // A non-player or a null plr gives a null type, which matches neither minigame, so the
            // icon stays hidden.
            Type t = (npc.IsPlayer && npc.plr != null ? npc.plr.MinigameType : null);
            return t == typeof(LockpingMinigame) || t == typeof(KeypadMinigame);
        }

        public void Create(CharStatusVisuals visual, SpriteRenderer spr)
        {
            this.visual = visual;
            this.spr = spr;
            spr.sprite = CoopModAssets.lockpick;
        }

        public bool DisappearCondition()
        {
            return AppearCondition() == false;
        }

        public void Update()
        {

        }
    }
}
