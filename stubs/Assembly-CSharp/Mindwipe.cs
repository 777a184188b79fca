// Stand-in for the game's own classes (Assembly-CSharp): the mindwipe on a body, and the crafting recipes it
// makes the player forget.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MindwipeScript : MonoBehaviour
{
    public bool active;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { StartCoroutine(WipeRoutine()); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator WipeRoutine()
    {
        yield return new WaitForSeconds(2f);
        active = true;
    }
}

public class Recipe
{
    public bool hasMadeBefore;
}

public static class Recipes
{
    public static List<Recipe> recipes = new List<Recipe>();
}
