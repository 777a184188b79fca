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
    public int index;
    public string fullName = "";
    /// <summary>The intelligence the recipe needs.</summary>
    public int INT;
    /// <summary>The id of the item made.</summary>
    public string result = "";
    public List<RecipeItem> items = new List<RecipeItem>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public List<Item> GetItemsForRecipe() => GetItemsForRecipeThorough();

    /// <summary>For each ingredient, the first matching item the local body carries; null when one is missing.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public List<Item> GetItemsForRecipeThorough()
    {
        Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (body == null) return null;
        List<Item> pool = body.GetAllItemsThorough();
        var found = new List<Item>();
        foreach (RecipeItem ri in items)
        {
            Item it = ri.GetMatchingItem(pool, found);
            if (it == null) return null;
            found.Add(it);
        }
        return found;
    }
}

/// <summary>One ingredient of a recipe: a specific item (or liquid) or any item of a quality.</summary>
public class RecipeItem
{
    public bool specific;
    public string specificId = "";
    public CraftingQuality quality;
    public float minimumCondition;
    public bool destroyItem = true;
    public bool isLiquid;

    /// <summary>The first item of the list, not among those already used, that fits this ingredient.</summary>
    public Item GetMatchingItem(List<Item> items, List<Item> used)
    {
        foreach (Item i in items)
        {
            if (i == null || (used != null && used.Contains(i)) || i.condition < minimumCondition) continue;
            if (specific ? i.id == specificId : Item.GetQualityThatMeetsCriteria(quality, i.Stats != null ? i.Stats.qualities : null) != null) return i;
        }
        return null;
    }

    /// <summary>Uses the item up: it is destroyed.</summary>
    public void UseItem(Item item)
    {
        if (item != null && destroyItem) Object.Destroy(item.gameObject);
    }
}

public static class Recipes
{
    public static List<Recipe> recipes = new List<Recipe>();
}
