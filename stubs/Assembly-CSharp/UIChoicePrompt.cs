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

    public static UIChoicePrompt instance;

    public class Prompt
    {
        public class PromptChoice
        {
            public string text;
            public System.Action action;
        }
        public string name, text;
        public float timeout;
        public bool defaultcanignore;
        public Vector2 pos, size;
        public PromptChoice[] choices;
    }

    void Awake() { instance = this; }

    /// <summary>Shows a prompt with its choices (one at a time: a new one replaces the last).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void ShowPrompt(Prompt prompt)
    {
        prompt_show_progress = 1f;
        Debug.Log("[prompt] " + prompt.name + ": " + prompt.text);
    }
}
