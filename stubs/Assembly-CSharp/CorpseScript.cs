// Stand-in for the game's own classes (Assembly-CSharp): a corpse lying in the world, with its loot categories.
using UnityEngine;

public class CorpseScript : MonoBehaviour
{
    public string[] categories;
    public bool animalCorpse;
    public Sprite[] startSprites = new Sprite[0];

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Start() { }
}
