/*
 * Shows the crafting sprite over a player's character while that player has the crafting menu
 * open. Create must run before the other members, since they read the stored visual.
 */
using UnityEngine;

namespace Together
{
    internal class LanrorexMP_CharacterStatusIcon_Crafting : ICharacterStatusIcon
    {
        CharStatusVisuals visual;
        SpriteRenderer spr;

        Body body { get { return visual.body; } }
        NetBody npc { get { return visual.netbody; } }

        public bool AppearCondition()
        {
            // Losing consciousness hides the icon even while the menu is still open.
            return npc.IsPlayer && npc.body.conscious && npc.plr.IsInCraftingMenu;
        }

        public void Create(CharStatusVisuals visual, SpriteRenderer spr)
        {
            this.visual = visual;
            this.spr = spr;
            spr.sprite = CoopModAssets.crafting;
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
