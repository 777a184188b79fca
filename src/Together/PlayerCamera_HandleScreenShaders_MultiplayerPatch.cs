using HarmonyLib;

namespace Together;

/// <summary>
/// The camera's screen shaders (blindness, darkness, line of sight). A player without a living body of
/// their own (dead and watching the others) sees the world with the default visuals.
/// </summary>
[HarmonyPatch(typeof(PlayerCamera), "HandleScreenShaders")]
public static class PlayerCamera_HandleScreenShaders_MultiplayerPatch
{
    /// <summary>Set while the visuals are overridden to the default.</summary>
    public static bool CURRENTLY_OVERRIDING_VISUALS;

    public static bool ShouldOverrideVisualsToDefault()
    {
        if (!Net.IsRunning)
        {
            return false;
        }
        Body body = CasualtiesTogetherUtils.Util.GetLocalBody();
        return body == null || !body.alive;
    }

    private static bool Prefix()
    {
        CURRENTLY_OVERRIDING_VISUALS = ShouldOverrideVisualsToDefault();
        // While overriding, the game's shaders for the dead body are not drawn.
        return !CURRENTLY_OVERRIDING_VISUALS;
    }
}
