namespace Together;

/// <summary>What the host kept of a player who left: given back when the same player joins again.</summary>
public class PlayerSavedState
{
    public byte charType;
}
