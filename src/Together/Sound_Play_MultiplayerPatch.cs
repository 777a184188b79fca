using HarmonyLib;
using UnityEngine;

namespace Together;

/// <summary>
/// The game's one-shot sounds. <see cref="force"/> lets the next sound play whatever the session's
/// rules say; it holds for that one call only.
/// </summary>
[HarmonyPatch(typeof(Sound), nameof(Sound.Play))]
public static class Sound_Play_MultiplayerPatch
{
    public static bool force;

    private static bool Prefix(string name)
    {
        if (force)
        {
            force = false;
            return true;
        }
        // A client leaves out nothing on its own: sounds of what the host simulates come as
        // announcements and play through the same call.
        return true;
    }
}
