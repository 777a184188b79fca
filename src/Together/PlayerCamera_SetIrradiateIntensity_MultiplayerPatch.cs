using CasualtiesTogetherUtils;
using HarmonyLib;

namespace Together;

/// <summary>
/// The radiation overlay of the camera. While networked the game's own calls are left out (they would
/// show the dose of whichever body the game looked at); the dose of the local body is shown through
/// <see cref="RealSetIrradiateIntensity"/>.
/// </summary>
[HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.SetIrradiateIntensity))]
public static class PlayerCamera_SetIrradiateIntensity_MultiplayerPatch
{
    private static bool _real;

    private static bool Prefix() => !Net.IsRunning || _real;

    /// <summary>Shows the overlay when the body is this peer's own; other bodies show nothing here.</summary>
    public static void RealSetIrradiateIntensity(NetBody nb, float intensity)
    {
        if (nb == null || nb.body == null || !Util.IsBodyLocal(nb.body) || PlayerCamera.main == null)
        {
            return;
        }
        _real = true;
        try
        {
            PlayerCamera.main.SetIrradiateIntensity(intensity);
        }
        finally
        {
            _real = false;
        }
    }
}
