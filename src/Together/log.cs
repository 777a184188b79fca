using System;
using BepInEx.Logging;
using UnityEngine;

namespace Together;

/// <summary>The multiplayer mod's log: the plugin's log source, and the in-game console when it is open.</summary>
public static class log
{
    /// <summary>Extra detail (entity events, unknown messages) is logged only when this is on.</summary>
    public static bool verbose;

    private static ManualLogSource source;
    private static ManualLogSource Source => Plugin.log ?? (source ??= BepInEx.Logging.Logger.CreateLogSource("Together"));

    /// <summary>The game's console, once it exists.</summary>
    public static ConsoleScript con => ConsoleScript.instance;

    public static void l(string msg) => l(msg, true);

    public static void l(string msg, bool toConsole)
    {
        Source.LogInfo(msg);
        if (toConsole && con) con.LogToConsole(msg);
    }

    public static void warn(string msg)
    {
        Source.LogWarning(msg);
        if (con) con.LogToConsole("<color=yellow>" + msg + "</color>");
    }

    public static void error(Exception e) => error(e.ToString());

    public static void error(string msg)
    {
        Source.LogError(msg);
        if (con) con.LogToConsole("<color=red>" + msg + "</color>");
    }

    /// <summary>A request the host refused: always logged, for admins to see who tried what.</summary>
    public static void serverdeny(string msg) => Source.LogWarning("[deny] " + msg);

    /// <summary>A network event at a place: logged when verbose is on.</summary>
    public static void devevent(string msg, Vector2 pos)
    {
        if (verbose) Source.LogInfo($"[event] {msg} at {pos}");
    }

}
