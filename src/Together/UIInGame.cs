using System.Linq;
using CasualtiesTogetherUtils;
using UnityEngine;

namespace Together;

/// <summary>
/// The mod's in-game overlay: spectator mode (the camera follows a living teammate while the local body is
/// dead or out of the game), the interaction menu opened on a teammate, and the head-pat it starts.
/// </summary>
public partial class UIInGame : CasualtiesTogetherSingletonWorldOnly
{
    public static bool SpectatorModeActive { get; private set; }
    /// <summary>The teammate the camera follows in spectator mode.</summary>
    public static ScavPlayer spectating;
    /// <summary>The teammate whose interaction menu is open, or null.</summary>
    public static NetBody interaction_menu_target_body;

    public static void StartSpectatorMode()
    {
        SpectatorModeActive = true;
        spectating = ScavPlayer.AllLivingPlayers.FirstOrDefault(p => p != null && !p.IsLocal && p.body != null);
        if (spectating != null) Spectator.SetCameraFollow(spectating.body.transform);
        log.l("Spectator mode" + (spectating != null ? ": following " + spectating.playerName : ""));
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void StopSpectatorMode()
    {
        SpectatorModeActive = false;
        spectating = null;
        Spectator.SetCameraFollow(null);
    }

    public static void StartPlayerInteractionMenu(NetBody target) => interaction_menu_target_body = target;

    public static void StopPlayerInteractionMenu() => interaction_menu_target_body = null;

    private void Update()
    {
        // A teammate followed in spectator mode who dies hands the camera to the next living one.
        if (SpectatorModeActive && spectating != null && (spectating.body == null || !spectating.body.alive))
            StartSpectatorMode();
    }
}
