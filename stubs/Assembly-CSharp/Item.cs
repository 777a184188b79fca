// Stand-in for the game's own classes (Assembly-CSharp): items and containers.
using UnityEngine;

public class Item : MonoBehaviour
{
    public string id = "";

    /// <summary>The prosthesis a peg limb gives.</summary>
    public static Limb.ProstheticInfo PegLimbInfo() => new Limb.ProstheticInfo
    {
        hasProsthetic = true, itemId = "peglimb", forceChange = 0.1f, armorChange = 0.1f, destroyItem = "stick",
        appearancePath = "Sprites/peglimboverlay", maxHoles = 10, r = 0.6f, g = 0.45f, b = 0.3f
    };

    /// <summary>The item's name as the game shows it.</summary>
    public string fullName = "";

    /// <summary>The item's kind as the game's item list describes it.</summary>
    public ItemInfo Stats = new ItemInfo();
}

public class Container : MonoBehaviour
{
}

/// <summary>An entry of the game's item list: the item's shown name and whether it is worn.</summary>
public class ItemInfo
{
    public string fullName = "";
    public bool wearable;
}
