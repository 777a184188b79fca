// Stand-in for the game's own classes (Assembly-CSharp): the developer console and its cheat check.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ConsoleScript : MonoBehaviour
{
    public static ConsoleScript instance;
    public readonly List<string> lines = new List<string>();
    /// <summary>Set when a cheat command was run in this run.</summary>
    public bool usedCheats;

    // The console object carries the console's commands too (Con: its cheats and dev tools run per frame).
    void Awake() { instance = this; if (GetComponent<Con>() == null) gameObject.AddComponent<Con>(); }

    public void LogToConsole(string text) { lines.Add(text); Debug.Log("[console] " + text); }

    /// <summary>Runs a command typed into the console: each command is a cheat, which runs only when the check finds cheats on (else the console says they are off), and the check follows.</summary>
    public void RunCommand(string command)
    {
        LogToConsole("> " + command);
        CheckForCheats();
        if (!cheatsOnAtCheck) { Con.ConFailIfCheatsDisabled(); return; }
        usedCheats = true;
        CheckForCheats();
        // The developer's telekinesis: on, the mouse takes hold of what it presses on.
        if (command == "telekinesis") Con._DEV_TELEKINESIS = !Con._DEV_TELEKINESIS;
    }

    bool cheatsOnAtCheck;

    /// <summary>The cheat check: whether cheats are on; a run that used cheats loses its achievements.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckForCheats()
    {
        cheatsOnAtCheck = Con.CanCheat();
        if (usedCheats) SteamManager.disableAchievements = true;
    }
    public bool fullBright;

    /// <summary>True while the console is open.</summary>
    public bool active;

    /// <summary>The noclip cheat: the body floats where noClipPos says, through walls.</summary>
    public bool noClip;
    public Vector2 noClipPos;
}

/// <summary>The console's commands.</summary>
public class Con : MonoBehaviour
{
    public static bool cheatsEnabled = true;
    /// <summary>Writes the console's notice when cheats are off.</summary>
    public static void ConFailIfCheatsDisabled()
    {
        if (!cheatsEnabled && ConsoleScript.instance != null) ConsoleScript.instance.LogToConsole("Cheats are disabled.");
    }
    public static bool IsConsoleOpen() => ConsoleScript.instance != null && ConsoleScript.instance.active;
    public static bool _DEV_TELEKINESIS;
    public static bool _DEV_FREECAM;
    public static GameObject _DEV_TELEKINESIS_OBJECT;
    public static Vector2 lastworldcursorpos;
    public static bool CanCheat() => cheatsEnabled;
    /// <summary>While telekinesis is on, a press of the mouse takes hold of the object under it; letting go drops it.</summary>
    void Update()
    {
        if (!_DEV_TELEKINESIS) { _DEV_TELEKINESIS_OBJECT = null; return; }
        if (Input.GetMouseButtonDown(0) && Camera.main != null)
        {
            Collider2D under = Physics2D.OverlapPoint(Camera.main.ScreenToWorldPoint(Input.mousePosition));
            _DEV_TELEKINESIS_OBJECT = under != null ? under.gameObject : null;
        }
        if (Input.GetMouseButtonUp(0)) _DEV_TELEKINESIS_OBJECT = null;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate() { }

    public static void UnNoclip() { }
}
