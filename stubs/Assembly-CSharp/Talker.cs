// Stand-in for the game's own classes (Assembly-CSharp): speech text above a body, survivor notes and the
// scrolling text they show.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Talker : MonoBehaviour
{
    public Body body;
    public TextMeshPro text;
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
