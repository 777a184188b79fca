// Stand-in for the game's own classes (Assembly-CSharp): a button of the inventory screen.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class InvButton : MonoBehaviour
{
    /// <summary>The item the button shows.</summary>
    public Item item;
    public Item GetItem() => item;
    public bool Overlaps(List<RaycastResult> casts) => false;
}
