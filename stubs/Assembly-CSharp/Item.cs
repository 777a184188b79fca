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
}

public class Container : MonoBehaviour
{
}
