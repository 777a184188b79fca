// Stand-in for the game's own classes (Assembly-CSharp): the game's Steam start (SteamAPI.Init when the game
// starts, callbacks run every frame) and its achievements.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class SteamManager : UnityEngine.MonoBehaviour
{
    public static bool disableAchievements;
    public static readonly List<string> unlocked = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TryUnlockAchievement(string id, bool force = false)
    {
        if (disableAchievements && !force) return;
        if (!unlocked.Contains(id)) unlocked.Add(id);
    }

    /// <summary>Steam started with the game.</summary>
    public static bool Initialized { get; private set; }

    private void Awake()
    {
        DontDestroyOnLoad(gameObject);
        Initialized = Steamworks.SteamAPI.Init();
    }

    private void Update()
    {
        if (Initialized) Steamworks.SteamAPI.RunCallbacks();
    }
}
