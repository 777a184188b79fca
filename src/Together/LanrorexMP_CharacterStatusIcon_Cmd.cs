/*
 * Shows the cmdicon sprite over a character whose player is in the console, with the sprite set
 * once in Create. Create has to be called before AppearCondition, because npc reads the visual
 * stored there.
 */
using UnityEngine;

namespace Together
{
    internal class LanrorexMP_CharacterStatusIcon_Cmd : ICharacterStatusIcon
    {
        CharStatusVisuals visual;
        SpriteRenderer spr;

        Body body { get { return visual.body;  } }
        NetBody npc { get { return visual.netbody; } }

        public bool AppearCondition()
        {
            return npc.IsPlayer && npc.plr.IsInConsole;
        }

        public void Create(CharStatusVisuals visual, SpriteRenderer spr)
        {
            this.visual = visual;
            this.spr = spr;
            spr.sprite = CoopModAssets.cmdicon;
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
