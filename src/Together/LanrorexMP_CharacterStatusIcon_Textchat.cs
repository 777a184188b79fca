/*
 * Shows an animated speech bubble, mirrored horizontally, over a player whose chat box is focused.
 * Update steps through four sprites on a one-second cycle driven by counter.
 */
using UnityEngine;

namespace Together
{
    internal class LanrorexMP_CharacterStatusIcon_Textchat : ICharacterStatusIcon
    {
        float counter = 0f;
        CharStatusVisuals visual;
        SpriteRenderer spr;

        Body body { get { return visual.body;  } }
        NetBody npc { get { return visual.netbody; } }

        public bool AppearCondition()
        {
            return npc.IsPlayer && npc.plr.IsChatFocused;
        }

        public void Create(CharStatusVisuals visual, SpriteRenderer spr)
        {
            this.visual = visual;
            this.spr = spr;
            spr.sprite = CoopModAssets.speechbubbleicon0;
            spr.flipX = true;
        }

        public bool DisappearCondition()
        {
            return AppearCondition() == false;
        }

        public void Update()
        {
            // Unscaled time keeps the animation running when the game's time scale is slowed or
            // set to zero.
            counter += Time.unscaledDeltaTime;
            // Each quarter second moves on to the next frame: 0.3 shows frame 1, 0.6 frame 2 and
            // 0.8 frame 3. At 1.0 or more, frame 3 stays and the counter restarts at 0.
            if (counter > 0.75f)
            {
                spr.sprite = CoopModAssets.speechbubbleicon3;
                if (counter >= 1f)
                {
                    counter = 0f;
                }
            }
            else if (counter > 0.5f)
            {
                spr.sprite = CoopModAssets.speechbubbleicon2;
            }
            else if (counter > 0.25f)
            {
                spr.sprite = CoopModAssets.speechbubbleicon1;
            }
            else if (counter > 0f)
            {
                spr.sprite = CoopModAssets.speechbubbleicon0;
            }
        }
    }
}
