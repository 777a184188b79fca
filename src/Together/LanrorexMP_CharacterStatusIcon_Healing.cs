/*
 * Shows a healing icon over a conscious player whose wound view target id is nonzero. When the
 * target is the player's own body, it switches to the inspectself sprite at a smaller scale.
 */
using UnityEngine;

namespace Together
{
    internal class LanrorexMP_CharacterStatusIcon_Healing : ICharacterStatusIcon
    {
        Vector3 localScale = Vector3.one;
        CharStatusVisuals visual;
        SpriteRenderer spr;

        Body body { get { return visual.body;  } }
        NetBody npc { get { return visual.netbody; } }

        public bool AppearCondition()
        {
            return npc.IsPlayer && npc.body.conscious && npc.plr.WoundviewTargetNetBodyId != 0;
        }

        public void Create(CharStatusVisuals visual, SpriteRenderer spr)
        {
            this.visual = visual;
            this.spr = spr;
            spr.sprite = CoopModAssets.healicon;
            // The original scale is kept so that every later resize is relative to it and does not
            // compound.
            localScale = spr.transform.localScale;
            spr.transform.localScale = localScale * 1.45f;
        }

        public bool DisappearCondition()
        {
            return AppearCondition() == false;
        }

        public void Update()
        {
            // For example, with netId 7 and target 3 the heal icon shows at 1.4 times scale. With
            // target 7, or with no syncBody, the inspectself sprite shows at 1.05 times scale.
            if (npc.IsPlayer && npc.syncBody != null && npc.plr.WoundviewTargetNetBodyId != (ushort)npc.netId)
            {
                spr.sprite = CoopModAssets.healicon;
                spr.transform.localScale = localScale * 1.4f;
            }
            else
            {
                spr.sprite = CoopModAssets.inspectself;
                spr.transform.localScale = localScale * 1.05f;
            }
        }
    }
}
