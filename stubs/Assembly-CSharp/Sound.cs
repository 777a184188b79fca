// Stand-in for the game's own classes (Assembly-CSharp): one-shot sounds by name.
using System.Collections.Generic;
using UnityEngine;

public static class Sound
{
    /// <summary>The sounds played so far, by name.</summary>
    public static readonly List<string> played = new List<string>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void Play(string name, Vector2 pos, bool loud = false, bool reverbOverride = false, Transform parentTransform = null, float volumeOverride = 1f, float pitchOverride = 1f, bool isUi = false, bool muffleOverride = false)
        => played.Add(name);
}
