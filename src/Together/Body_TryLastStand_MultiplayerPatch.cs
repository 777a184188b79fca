using CasualtiesTogetherUtils;

namespace Together;

/// <summary>The last-stand roll of a dead body, forced to succeed by a healing crystal.</summary>
public static class Body_TryLastStand_MultiplayerPatch
{
    /// <summary>Host: the body rolls its last stand with certain success; its health goes to everyone.</summary>
    public static void ForceLastStand(Body body)
    {
        if (body == null)
        {
            return;
        }
        float chance = body.lastStandChance;
        body.lastStandChance = 1f;
        try
        {
            body.TryLastStand();
        }
        finally
        {
            body.lastStandChance = chance;
        }
        if (Net.IsServer && body.TryGetNetBody(out NetBody nb))
        {
            MedicalSync.Server_QueueSendCharacterHealth(nb, true);
        }
    }
}
