namespace Together
{
    /// <summary>The host's answer to a craft: Ok, or why it was refused. Sent as one byte in the craft receipt.</summary>
    public enum CraftReason : byte
    {
        Ok = 0,
        Missing = 1,
        Unreachable = 2,
        Taken = 3,
        Unconscious = 4,
        BadRecipe = 5,
        SpawnFailed = 6,
        StillSyncing = 7,
    }
}
