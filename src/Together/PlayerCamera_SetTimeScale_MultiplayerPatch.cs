using HarmonyLib;
using LiteNetLib.Utils;

namespace Together;

/// <summary>
/// In a session, speeding up is a vote (FastForwardVote): the local request is handed to the vote instead of
/// changing the speed, and the speed changes when the host applies the agreed one.
/// </summary>
[HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.SetTimeScale))]
public static class PlayerCamera_SetTimeScale_MultiplayerPatch
{
    /// <summary>Set just before an agreed speed is applied; that one call goes through and clears it.</summary>
    public static bool force;

    private static bool Prefix(PlayerCamera.SpeedType speed)
    {
        if (force)
        {
            force = false;
            return true;
        }
        return !FastForwardVote.LocalRequest(speed);
    }

    /// <summary>A client's vote (message 88 with the speed).</summary>
    [ServerReceiver(NetmsgId.SERVER_TimeScaleVote)]
    private static void Server_FastForwardRequest(knetid clientId, NetDataReader reader)
    {
        FastForwardVote.ServerRequest(clientId, (PlayerCamera.SpeedType)reader.GetUShort());
    }

    /// <summary>The host applied the agreed speed (message 69 with the speed).</summary>
    [ClientReceiver(NetmsgId.CLIENT_TimeScaleRelay, true)]
    private static void Client_FastForwardApplied(knetid _, NetDataReader reader)
    {
        var speed = (PlayerCamera.SpeedType)reader.GetUShort();
        if (PlayerCamera.main == null) return;
        force = true;
        PlayerCamera.main.SetTimeScale(speed, true, false);
    }
}
