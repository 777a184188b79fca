// Stand-in for the game's own classes (Assembly-CSharp): the HUD, drawn with IMGUI, and its button skins.
using UnityEngine;

public class UIBullshit : MonoBehaviour
{
    /// <summary>The button textures of the game's skin: the plain one, and the one prompts draw with.</summary>
    public static Texture2D buttonTexture = new Texture2D(2, 2), promptButtonTexture = new Texture2D(2, 2);
    /// <summary>How many times this HUD drew itself.</summary>
    public int hudDraws;

    public static void _GUI_SetButtonSkinTexture(GUIStyle style, bool normal)
    {
        style.normal.background = normal ? buttonTexture : promptButtonTexture;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void OnGUI() { hudDraws++; }
}
