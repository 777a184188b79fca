// Stand-in for the game's own classes (Assembly-CSharp): the opiate state of a body that took painkillers.
using UnityEngine;

public class Painkillers : MonoBehaviour
{
    /// <summary>How much opiate the body feels: above 0 while dosed, below 0 in withdrawal.</summary>
    public float actualOpiateReception;
}
