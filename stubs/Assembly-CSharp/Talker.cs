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

    /// <summary>The line being said now ("" when silent).</summary>
    public string currentString = "";
    /// <summary>What was said, in order.</summary>
    public readonly System.Collections.Generic.List<string> said = new System.Collections.Generic.List<string>();

    /// <summary>Says a line over the body (limb: the limb it comes from, or null for the head).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Talk(string line, Limb limb = null, bool important = false, bool force = false)
    {
        said.Add(line);
        currentString = line;
        if (text != null) text.text = line;
    }

    /// <summary>Says one of the lines.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Talk(System.Collections.Generic.List<string> lines, Limb limb = null, bool important = false, bool force = false)
    {
        if (lines != null && lines.Count > 0) Talk(lines[Random.Range(0, lines.Count)], limb, important, force);
    }

    public void TalkDelayed(float delay, string line, Limb limb, bool important, bool force, int priority) =>
        StartCoroutine(Delayed(delay, line, limb, important, force));

    System.Collections.IEnumerator Delayed(float delay, string line, Limb limb, bool important, bool force)
    {
        yield return new WaitForSeconds(delay);
        Talk(line, limb, important, force);
    }

    public void Skip() { if (text != null) text.text = ""; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroy() { }
}

public class SurvivorNote : MonoBehaviour
{
    public TMP_FontAsset[] fonts = new TMP_FontAsset[0];
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }
}

public class ScrollableText : MonoBehaviour
{
    /// <summary>The scrolling intro text; null once it is gone.</summary>
    public static GameObject textObj;

    // ---- the full-screen story text of the cutscenes ----
    public enum TextCloseType { itemUsed, dontClose }
    public static TextCloseType closeType;
    public static bool textExists;
    public static bool onLastPanel;

    /// <summary>Shows a story text over the screen (in a note font, or the default) until the player closes it (or it is forced closed).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CreateText(string text, bool cover, TMP_FontAsset font = null)
    {
        textExists = true;
        onLastPanel = true;
    }

    public static void ForceClose() { textExists = false; }
}
