// Stand-in for the game's own classes (Assembly-CSharp): the character's body.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Skills
{
    public int INT = 10, STR = 10, RES = 10;
    public float INTFrom10 => INT - 10;
}

public class Body : MonoBehaviour
{
    public Skills skills = new Skills();
    /// <summary>The hand and belt slots; each holds one item or nothing.</summary>
    public Item[] slots = new Item[2];
    public List<Item> wearables = new List<Item>();

    public Item GetItem(int slot) => slot >= 0 && slot < slots.Length ? slots[slot] : null;
    public IEnumerable<Item> GetAllWearables() => wearables.Where(w => w != null);
}
