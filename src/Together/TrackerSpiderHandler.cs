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
            }
        }
    }
}
