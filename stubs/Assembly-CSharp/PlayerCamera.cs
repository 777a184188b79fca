// Stand-in for the game's own classes (Assembly-CSharp): the player's camera, which knows the local body.
using UnityEngine;

public class PlayerCamera : MonoBehaviour
{
    public static PlayerCamera main;
    public Body body;

    protected virtual void Awake() { main = this; }

    /// <summary>The overlays that open over the game: the wound view, crafting, trading and the radial menu.</summary>
    public GameObject woundView, craftingPanel, tradeMenu;
    public bool radialOpen;
}
