namespace Together
{
    /// <summary>Combat rules shared by the item patches.</summary>
    public static class CombatStuff
    {
        /// <summary>The item is a weapon: using it attacks rather than changing the item.</summary>
        public static bool ItemIsUsedForAttacking(Item item)
            => item != null && (item.GetComponent<GunScript>() != null || (item.Stats != null && item.Stats.HasTag("weapon")));
    }
}
