// Stand-in for the game's own classes (Assembly-CSharp): what an item kind is (its stats).
public class ItemInfo
{
    public string fullName = "";
    public string wearSlotId = "";
    public bool untradeable;
    public float wearableHitDurabilityLossMultiplier = 1f;
}
