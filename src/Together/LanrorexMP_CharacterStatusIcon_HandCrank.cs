/*
 * Shows the handcrank sprite while a player is playing the hand crank minigame, with the sprite
 * set once in Create.
 */
using UnityEngine;

namespace Together
{
    internal class LanrorexMP_CharacterStatusIcon_HandCrank : ICharacterStatusIcon
    {
        CharStatusVisuals visual;
        SpriteRenderer spr;

        Body body { get { return visual.body; } }
        NetBody npc { get { return visual.netbody; } }

        public bool AppearCondition()
        {
            // plr is null-checked before MinigameType is read. The comparison is by exact type, so
            // a subclass of HandCrankMinigame does not match.
            return npc.IsPlayer && npc.plr != null && npc.plr.MinigameType == typeof(HandCrankMinigame);
        }

        public void Create(CharStatusVisuals visual, SpriteRenderer spr)
        {
            this.visual = visual;
            this.spr = spr;
            spr.sprite = CoopModAssets.handcrank;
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
