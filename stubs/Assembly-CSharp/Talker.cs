// Stand-in for the game's own classes (Assembly-CSharp): speech text above a body, survivor notes and the
// scrolling text they show.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Talker : MonoBehaviour
{
    public Body body;
    public TextMeshPro text;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PromptTraderResponse(string textType) { }
    public string lastText;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Talk(string text, Limb limb = null, bool important = false, bool force = false) { lastText = text; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Talk(System.Collections.Generic.List<string> lines, Limb limb = null, bool important = false, bool force = false)
    {
        if (lines != null && lines.Count > 0) Talk(lines[UnityEngine.Random.Range(0, lines.Count)], limb, important, force);
    }
}

public class SurvivorNote : MonoBehaviour
{
    public TMP_FontAsset[] fonts = new TMP_FontAsset[0];
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }
}

public class ScrollableText : MonoBehaviour
{
    public TMP_FontAsset lastFont;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateText(string text, bool cover, TMP_FontAsset font) { lastFont = font; }
    /// <summary>The scrolling intro text; null once it is gone.</summary>
    public static GameObject textObj;
}
