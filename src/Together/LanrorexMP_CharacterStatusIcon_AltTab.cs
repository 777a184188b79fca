/*
 * Shows the alttab sprite over a character whose player is flagged as alt-tabbed. Create must run
 * first, because the other members read the visual it stores.
 */
using UnityEngine;

namespace Together
{
    internal class LanrorexMP_CharacterStatusIcon_AltTab : ICharacterStatusIcon
    {
        CharStatusVisuals visual;
        SpriteRenderer spr;

        Body body { get { return visual.body;  } }
        NetBody npc { get { return visual.netbody; } }

        public bool AppearCondition()
        {
            return npc.IsPlayer && npc.plr.IsAltTab;
        }

        public void Create(CharStatusVisuals visual, SpriteRenderer spr)
        {
            this.visual = visual;
            this.spr = spr;
            spr.sprite = CoopModAssets.alttab;
        }

        public bool DisappearCondition()
        {
            // This is the exact negation, so the icon goes away as soon as the flag clears.
            return AppearCondition() == false;
        }

        public void Update()
        {

        }
    }
}
