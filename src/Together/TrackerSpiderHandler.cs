namespace Together;

public class TrackerSpiderHandler : BaseComponentTracker<SpiderHandler>
{
    protected override void TrackerAwake()
    {
        // No start method
    }
    
    private void LateUpdate()
    {
        // Registers once in sim range; the sync tracker check stops repeat registration every
        // frame.
        if (SharedMain.WorldInSimRange(transform.position) && !TryGetComponent<SyncInfoGameObjectTracker>(out _) && gameObject != null)
        {
            NetObjectRegistry.NewGO(gameObject);
        }
    }

    /// <summary>
    /// Called when this animal is killed
    /// </summary>
    public void AnimalDeath()
    {
        var nearbyPlayers = NetBody.GetBodiesInRadius(og.transform.position, 32f);
        foreach (var player in nearbyPlayers)
        {
            // Local bodies are skipped; remote ones get maxHealth / 100, so 250 health gives 2.5.
            if (!CasualtiesTogetherUtils.Util.IsBodyLocal(player.body))
            {
                // Give them xp
                player.body.skills.AddExp(1, og.maxHealth / 100f);
                MedicalSync.Server_QueueSendCharacterHealth(player, true);
            }
        }
    }
}

/// <summary>In a session every spider carries its tracker, which registers it once in range.</summary>
[HarmonyLib.HarmonyPatch(typeof(SpiderHandler), "Start")]
internal static class SpiderHandler_Start_Tracker_MultiplayerPatch
{
    private static void Postfix(SpiderHandler __instance)
    {
        if (Net.IsRunning && __instance.GetComponent<TrackerSpiderHandler>() == null)
        {
            __instance.gameObject.AddComponent<TrackerSpiderHandler>();
        }
    }
}

/// <summary>The host rewards the players near a spider it simulates once, when its damage check finds it dead.</summary>
[HarmonyLib.HarmonyPatch(typeof(BuildingEntity), "CheckDamage")]
internal static class BuildingEntity_CheckDamage_SpiderDeath_MultiplayerPatch
{
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TrackerSpiderHandler, object> dead = new();

    private static void Prefix(BuildingEntity __instance)
    {
        if (Net.IsServer && __instance.GetHealth() <= 0f && __instance.TryGetComponent(out TrackerSpiderHandler spider) && !dead.TryGetValue(spider, out _))
        {
            dead.Add(spider, null);
            spider.AnimalDeath();
        }
    }
}
