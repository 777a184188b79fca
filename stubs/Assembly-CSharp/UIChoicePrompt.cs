// Stand-in for the game's own classes (Assembly-CSharp): the choice prompt, drawn with IMGUI while it shows.
using UnityEngine;

public class UIChoicePrompt : MonoBehaviour
{
    /// <summary>How far the prompt has slid in: 0 while none shows.</summary>
    public static float prompt_show_progress;
    /// <summary>The button texture the last OnGUI drew its choices with.</summary>
    public Texture2D drawnButton;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void OnGUI()
    {
        if (prompt_show_progress > 0f) drawnButton = GUI.skin.button.normal.background;
    }
}
