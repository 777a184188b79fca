/*
 * Shows an inventory icon over a player who has the inventory open. One of up to six frames is
 * picked by how full the character's carrying load is, and Update picks the frame again on each
 * call.
 */
using UnityEngine;

namespace Together
{
    internal class LanrorexMP_CharacterStatusIcon_Inventory : ICharacterStatusIcon
    {
        CharStatusVisuals visual;
        SpriteRenderer spr;

        Body body { get { return visual.body; } }
        NetBody npc { get { return visual.netbody; } }

        public bool AppearCondition()
        {
            return npc.IsPlayer && npc.plr != null && npc.plr.IsInInventory;
        }

        public void Create(CharStatusVisuals visual, SpriteRenderer spr)
        {
            this.visual = visual;
            this.spr = spr;
            spr.sprite = Frame(body);
        }

        public bool DisappearCondition()
        {
            return AppearCondition() == false;
        }

        public void Update()
        {
            spr.sprite = Frame(body);
        }

        static Sprite Frame(Body body)
        {
            if (CoopModAssets.inventory == null || CoopModAssets.inventory.Length == 0) return null;

            // Frame 0 is used when body is null or maxEncumberance is 0.01 or less, which also
            // avoids dividing by zero.
            int i = 0;
            if (body != null && body.maxEncumberance > 0.01f)
            {
                // For example, a total of 30 against a max of 40 gives 0.75, which is frame 4. Any
                // ratio above 1 gives frame 5.
                float f = body.totalEncumberance / body.maxEncumberance;
                if (f > 1f) i = 5;
                else if (f >= 0.75f) i = 4;
                else if (f >= 0.5f) i = 3;
                else if (f >= 0.25f) i = 2;
                else if (f >= 0.10f) i = 1;
                else i = 0;
            }

            // Falls back to frame 0 when the asset array is too short or the chosen entry is null.
            // Frame 0 may itself be null.
            if (i >= CoopModAssets.inventory.Length || CoopModAssets.inventory[i] == null)
            {
                return CoopModAssets.inventory[0];
            }

            return CoopModAssets.inventory[i];
        }

    }
}
