// Stand-in for the game's own classes (Assembly-CSharp): the pause menu and the main menu's buttons.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The pause menu: its container is shown while the game is paused.</summary>
public class PauseHandler : MonoBehaviour
{
    public static PauseHandler main;
    public GameObject pauseContainer;
    public bool isPaused;

    void Awake() { main = this; }
    /// <summary>The game is paused (the pause menu is open).</summary>
    public static bool paused;
}

/// <summary>A main-menu button.</summary>
public class AdaptiveButton : MonoBehaviour
{
    public int clicks;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Clicked() { clicks++; }
}
