/*
 * Pairs Begin and End around drawing. While UIChoicePrompt.prompt_show_progress is nonzero, Begin
 * turns the button skin texture off through UIBullshit._GUI_SetButtonSkinTexture. End turns it
 * back on only if Begin did, which _swapped tracks.
 */
using UnityEngine;
using Together;

namespace DraraVan
{
    // Swaps the button skin texture while a choice prompt is showing.
    internal static class FixChoicePrompt
    {
        private static bool _swapped;

        internal static void Begin()
        {
            // Cleared first so that a skipped swap never makes End restore.
            _swapped = false;
            if (UIChoicePrompt.prompt_show_progress == 0f || GUI.skin == null || GUI.skin.button == null)
            {
                return;
            }
            UIBullshit._GUI_SetButtonSkinTexture(GUI.skin.button, false);
            _swapped = true;
        }

        internal static void End()
        {
            if (!_swapped || GUI.skin == null || GUI.skin.button == null)
            {
                return;
            }
            _swapped = false;
            UIBullshit._GUI_SetButtonSkinTexture(GUI.skin.button, true);
        }
    }
}
