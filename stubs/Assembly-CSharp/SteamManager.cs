// Stand-in for the game's own classes (Assembly-CSharp): the game's Steam achievements.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class SteamManager
{
    public static bool disableAchievements;
    public static readonly List<string> unlocked = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TryUnlockAchievement(string id, bool force = false)
    {
        if (disableAchievements && !force) return;
        if (!unlocked.Contains(id)) unlocked.Add(id);
    }
}
