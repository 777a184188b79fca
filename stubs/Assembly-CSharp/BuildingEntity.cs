// Stand-in for the game's own classes (Assembly-CSharp): a building, a block-sized thing placed in the world.
using UnityEngine;

public class BuildingEntity : MonoBehaviour
{
    public string id = "";
    public string description = "";
    public float health = 100f;
    public bool animal;
    /// <summary>Set while a swing already hit this building, so one swing hits it once.</summary>
    public bool cantHit;
}
