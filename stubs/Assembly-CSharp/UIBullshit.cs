// Stand-in for the game's own classes (Assembly-CSharp): the HUD, drawn with IMGUI, and its button skins.
using UnityEngine;

public class UIBullshit : MonoBehaviour
{
    /// <summary>The button textures of the game's skin: the plain one, and the one prompts draw with.</summary>
    public static Texture2D buttonTexture = new Texture2D(2, 2), promptButtonTexture = new Texture2D(2, 2);

    public static void _GUI_SetButtonSkinTexture(GUIStyle style, bool normal)
    {
        style.normal.background = normal ? buttonTexture : promptButtonTexture;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void OnGUI() { }

    public static UIBullshit main;
    /// <summary>The heart monitor of the HUD.</summary>
    public ECGVisualizer egg;
    /// <summary>Speech in each species' own font, and speech in the game's plain font (settings).</summary>
    public static bool USE_TALKER_SPECIES_FONT = true, USE_DEFAULT_TALKER_FONT;
    /// <summary>True when, this frame, the cursor is over a rect that a window of the HUD covers.</summary>
    public static bool cursorOverUI;
    static int cursorFrame = -1;

    void Awake() { if (main == null) main = this; }

    /// <summary>The HUD's text size at this screen height, e.g. 0.5 gives 15 at 1080 lines.</summary>
    public static int GetCurFontSize(float mult) => Mathf.Max(8, Mathf.RoundToInt(30f * (Screen.height / 1080f) * mult));

    /// <summary>Notes a rect (GUI space) a window covers; clicks under it do not reach the world.</summary>
    public static void CheckCursorOverlap(Rect r)
    {
        if (cursorFrame != Time.frameCount) { cursorFrame = Time.frameCount; cursorOverUI = false; }
        if (r.Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y))) cursorOverUI = true;
    }
}
