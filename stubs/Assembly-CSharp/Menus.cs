// Stand-in for the game's own classes (Assembly-CSharp): the main menu and pause menu pieces the mod looks at.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The pause menu: its container is shown while the game is paused.</summary>
public class PauseHandler : MonoBehaviour
{
    public static PauseHandler main;
    public GameObject pauseContainer;
    public bool isPaused;

    void Awake() { main = this; }
}

/// <summary>The game's start: the intro has played once the main menu shows.</summary>
public class PreRunScript : MonoBehaviour
{
    public static bool didIntro;
}

/// <summary>The scrolling intro text; null once it is gone.</summary>
public class ScrollableText : MonoBehaviour
{
    public static GameObject textObj;
}

/// <summary>A main-menu button.</summary>
public class AdaptiveButton : MonoBehaviour
{
    public int clicks;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Clicked() { clicks++; }
}
