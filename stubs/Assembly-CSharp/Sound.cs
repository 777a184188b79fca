// Stand-in for the game's own classes (Assembly-CSharp): one-shot sounds by name.
using System.Collections.Generic;
using UnityEngine;

public static class Sound
{
    /// <summary>The sounds played so far, by name.</summary>
    public static readonly List<string> played = new List<string>();

    public static void Play(string name, Vector2 pos, bool loud = false, bool muffled = false, Transform parent = null, float volume = 1f, float pitch = 1f, bool a = false, bool b = false)
        => played.Add(name);
}
