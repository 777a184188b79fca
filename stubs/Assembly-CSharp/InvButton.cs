// Stand-in for the game's own classes (Assembly-CSharp): a button of the inventory screen.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class InvButton : MonoBehaviour
{
    /// <summary>The item the button shows.</summary>
    public Item item;
    public Item GetItem() => item;
    /// <summary>Whether the pointer's UI casts hold this button.</summary>
    public bool Overlaps(List<RaycastResult> casts) => casts.Exists(c => c.gameObject == gameObject);
}
