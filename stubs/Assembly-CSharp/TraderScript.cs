// Stand-in for the game's own classes (Assembly-CSharp): the trader and the items it offers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>One offer of a trader: an item id, its value and how much the trader likes it.</summary>
public class TraderItem
{
    public string id;
    public bool bought;
    public int value;
    public TraderScript.TraderItemPreference preference;
}

public class TraderScript : MonoBehaviour
{
    public enum TraderItemPreference : byte { Neutral, Likes, Dislikes }

    public const int MAX_VALUE_GIVEN = 500;
    static readonly string[] Stock = { "bandage", "painkillers", "water", "flashlight", "rope", "splint" };

    public Body body { [MethodImpl(MethodImplOptions.NoInlining)] get => PlayerCamera.main != null ? PlayerCamera.main.body : null; }
    public int character;
    public Vector2 desiredPos;
    public RangeF MoveRange = new RangeF(-5f, 5f);
    public bool didMove, didHug, freeDressing, startedConvo, farEnoughToMove, hostile, dead;
    public float reputation = 50f, hostility, haggleAmount, standAmount = 1f, standTarget = 1f, sitTime;
    public int freeAmount, valueGiven, totalValueGiven, hostileLineTime;
    public List<TraderItem> items;
    public List<string> collapsedCategories = new List<string>();
    public Talker talker;
    public BuildingEntity build;
    public GameObject attackAnimation;
    public Transform torso;

    /// <summary>Rolls the character, the stock and the starting reputation.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start()
    {
        build = GetComponent<BuildingEntity>();
        character = UnityEngine.Random.Range(0, 3);
        reputation = UnityEngine.Random.Range(40f, 60f);
        desiredPos = transform.position;
        items = new List<TraderItem>();
        int count = UnityEngine.Random.Range(3, 6);
        for (int i = 0; i < count; i++)
            items.Add(new TraderItem { id = Stock[UnityEngine.Random.Range(0, Stock.Length)], value = UnityEngine.Random.Range(5, 11), preference = (TraderItemPreference)UnityEngine.Random.Range(0, 3) });
    }
    /// <summary>Opens the trade menu on the local camera.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnUse() { if (PlayerCamera.main != null) { PlayerCamera.main.currentTrader = this; PlayerCamera.main.ToggleTradeMenu(); } }
    [MethodImpl(MethodImplOptions.NoInlining)] public void DropInventory() { items?.Clear(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void TryHug() { if (didHug) return; didHug = true; reputation += reputation >= 30f ? 10f : -10f; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void AskToMove() { if (reputation < 30f) { hostility += 10f; return; } desiredPos = (Vector2)transform.position + new Vector2(MoveRange.max, 0f); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Threaten() { hostility += 25f; reputation -= 10f; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void TryHaggle() { haggleAmount += 0.1f; reputation -= 5f; }
    /// <summary>Takes an item the body sells; its worth is added to what the trader was given.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void GiveItem(Item item)
    {
        if (item == null) return;
        int worth = 10;
        valueGiven += worth; totalValueGiven += worth;
        reputation += 2f;
        items?.Add(new TraderItem { id = item.id, value = worth });
        UnityEngine.Object.Destroy(item.gameObject);
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void PromptResponse(string textType) { if (talker != null) talker.Talk(textType); }
    /// <summary>A hostile trader swings at its body: every limb takes a hit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void Swing()
    {
        Body target = body;
        if (target == null || target.limbs == null) return;
        foreach (Limb limb in target.limbs) if (limb != null) limb.muscleHealth -= 10f;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void DoRest() { Body b = body; if (b != null) { b.sleeping = true; b.consciousness = 30f; } }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnWillRenderObject() { hostile = hostility >= 100f; }

    [MethodImpl(MethodImplOptions.NoInlining)] public void Recruit() { hostility = 0f; }
    /// <summary>Buys an offer with the value the body gave: the item appears at the body.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void TryPurchase(TraderItem item)
    {
        if (item == null || item.bought || valueGiven < item.value || body == null) return;
        if (Utils.Create(item.id, body.transform.position, 0f) == null) return;
        valueGiven -= item.value;
        item.bought = true;
    }
    /// <summary>The trader greets the body it meets.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MeetPlayer() { startedConvo = true; if (talker != null) talker.Talk("tradergreet"); }
}
