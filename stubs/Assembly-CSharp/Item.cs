// Stand-in for the game's own classes (Assembly-CSharp): items and containers.
using UnityEngine;

public class Item : MonoBehaviour
{
    public string id = "";
    /// <summary>0 (spent) to 1 (new).</summary>
    public float condition = 1f;
    /// <summary>Condition lost per second.</summary>
    public float decayRate;
    public BatteryItem battery;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void HandleDecay()
    {
        if (decayRate > 0f) condition = Mathf.Max(0f, condition - decayRate * Time.deltaTime);
    }

    /// <summary>The prosthesis a peg limb gives.</summary>
    public static Limb.ProstheticInfo PegLimbInfo() => new Limb.ProstheticInfo
    {
        hasProsthetic = true, itemId = "peglimb", forceChange = 0.1f, armorChange = 0.1f, destroyItem = "stick",
        appearancePath = "Sprites/peglimboverlay", maxHoles = 10, r = 0.6f, g = 0.45f, b = 0.3f
    };

    public void SetCondition(float value) { condition = Mathf.Clamp01(value); }
    public static ItemInfo GetItem(string id) => id != null && GlobalItems.TryGetValue(id, out ItemInfo info) ? info : null;
    /// <summary>The item's name as the game shows it.</summary>
    public string fullName = "";

    /// <summary>The item's kind as the game's item list describes it.</summary>
    public ItemInfo Stats = new ItemInfo();
    /// <summary>Starts patching a prosthesis' holes with a repair kit (holeCount patches in the kit).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void TryProsthesisRepair(Limb limb, Item item, int holeCount)
    {
        if (limb == null || item == null || !limb.HasProsthetic() || MinigameBase.main == null) return;
        MinigameBase.main.currentItem = item;
        MinigameBase.main.StartMinigame(new ProsthesisRepairMinigame(limb, holeCount));
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void DoAmputate(Item item, Limb limb)
    {
        if (limb != null && !limb.dismembered && MinigameBase.main != null) MinigameBase.main.StartMinigame(new AmputationMinigame(limb), item);
    }

    /// <summary>Every item kind by id (a battery kind is a BatteryInfo).</summary>
    public static System.Collections.Generic.Dictionary<string, ItemInfo> GlobalItems = new System.Collections.Generic.Dictionary<string, ItemInfo>();
    public Rigidbody2D rb;
    /// <summary>The container (bag) this item is in, or null.</summary>
    public Container container;
    /// <summary>The limb a worn item sits on.</summary>
    public Limb limb;
    public bool favourited;
    public string label = "";
    public int colorSwatch;
    public float wetTime;

    /// <summary>The item takes its kind from the item list by its id.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
        if (id != null && GlobalItems.TryGetValue(id, out ItemInfo info)) Stats = info;
        allItems.Add(this);
    }

    /// <summary>Every item in the world.</summary>
    public static System.Collections.Generic.List<Item> allItems = new System.Collections.Generic.List<Item>();

    private void OnDestroy() { allItems.Remove(this); }

    public bool IsAED() => id == "aed";
    public bool IsManualDefibrillator() => id == "defibrillator";

    /// <summary>The best quality of the item's that meets the criteria's, or null.</summary>
    public static CraftingQuality GetQualityThatMeetsCriteria(CraftingQuality criteria, System.Collections.Generic.List<CraftingQuality> qualities)
    {
        if (criteria == null) return new CraftingQuality();
        if (qualities == null) return null;
        foreach (CraftingQuality q in qualities)
            if (q != null && q.type == criteria.type && q.amount >= criteria.amount) return q;
        return null;
    }

    /// <summary>
    /// Fills the item and liquid tables (the game does it once at start): each kind in GlobalItems and as a prefab
    /// at its id (an item on the Item layer with a body and a box), then the recipes made of them.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void SetupItems()
    {
        // A few of the game's item kinds (prefabs under their ids): a rock, a backpack (a bag worn on the back), an MP3 player.
        Kind(new ItemInfo { id = "rock", fullName = "Rock", usable = true, usableWithLMB = true }, false);
        Kind(new ItemInfo { id = "backpack", fullName = "Backpack", wearable = true, wearSlotId = 3, desiredWearLimb = "UpTorso" }, true);
        Kind(new ItemInfo { id = "mp3player", fullName = "MP3 player" }, false);
        // A repair kit: its patches go into a prosthesis' holes (TryProsthesisRepair).
        Kind(new ItemInfo { id = "repairkit", fullName = "Repair kit" }, false);
        // A saw: used on a limb, it cuts it off (the amputation minigame).
        Kind(new ItemInfo { id = "saw", fullName = "Saw", useLimbAction = (saw, limb) => DoAmputate(saw, limb) }, false);
        // The first recipe: a scrap knife of scrap metal and a stick.
        foreach (var (kind, name) in new[] { ("scrapmetal", "Scrap metal"), ("stick", "Stick"), ("scrapknife", "Scrap knife") })
            Kind(new ItemInfo { id = kind, fullName = name }, false);
        Recipes.recipes = new System.Collections.Generic.List<Recipe>
        {
            new Recipe { index = 0, fullName = "Scrap knife", result = "scrapknife", items = { new RecipeItem { specific = true, specificId = "scrapmetal" }, new RecipeItem { specific = true, specificId = "stick" } } },
        };
    }

    static void Kind(ItemInfo info, bool bag)
    {
        if (Resources.Load<GameObject>(info.id) != null) return;
        GlobalItems[info.id] = info;
        var prefab = new GameObject(info.id) { layer = LayerMask.NameToLayer("Item") };
        prefab.SetActive(false);
        prefab.AddComponent<Rigidbody2D>();
        prefab.AddComponent<BoxCollider2D>();
        if (bag) prefab.AddComponent<Container>();
        prefab.AddComponent<Item>().id = info.id;
        Resources.Register(info.id, prefab);
    }

    /// <summary>Whether the tile layer of the item's chunk is shown (the item's sprite follows it).</summary>
    public bool inShownChunk;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Update()
    {
        HandleDecay();
        WorldGeneration world = WorldGeneration.world;
        if (world == null) return;
        UnityEngine.Tilemaps.TilemapRenderer chunk = world.GetClosestChunkRenderer(world.WorldToBlockPos(transform.position));
        inShownChunk = chunk != null && chunk.enabled;
    }
}

/// <summary>An item just dropped in the world: it floats and glows until picked or timed out; forceOn keeps it shown as new.</summary>
public class FreshItemDrop : MonoBehaviour
{
    public bool forceOn;
    public float timeLeft = 60f;
    public Rigidbody2D rb;
    public ParticleSystem part;
    public SpriteRenderer outline;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Start() { rb = GetComponent<Rigidbody2D>(); if (rb != null) rb.gravityScale = 0f; }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void OnDestroy() { }
}
public class Container : MonoBehaviour
{

    /// <summary>The items inside, each a child of the container (still active: their decay keeps running).</summary>
    public System.Collections.Generic.List<Item> items = new System.Collections.Generic.List<Item>();
    public float maxWeight = 20f;

    /// <summary>Each bag has its own list (a copy of a prefab does not share the prefab's).</summary>
    private void Awake() { items = new System.Collections.Generic.List<Item>(items); }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void LoadItem(Item item)
    {
        if (item == null || items.Contains(item)) return;
        items.Add(item);
        item.container = this;
        item.transform.SetParent(transform);
        item.transform.localPosition = Vector3.zero;
        if (item.rb != null) item.rb.simulated = false;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UnloadItem(Item item)
    {
        if (item == null || !items.Remove(item)) return;
        item.container = null;
        item.transform.SetParent(null);
        item.transform.position = transform.position;
        item.gameObject.SetActive(true);
        if (item.rb != null) item.rb.simulated = true;
    }

    /// <summary>Empties the container onto the ground.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UnloadAllItems()
    {
        foreach (Item item in items.ToArray()) UnloadItem(item);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void ContainerBroke()
    {
        foreach (Item item in items.ToArray()) UnloadItem(item);
    }

    public bool CanHoldItem(Item item) => item != null && item.gameObject != gameObject && GetHoldingWeight() + (item.Stats != null ? item.Stats.weight : 1f) <= maxWeight;

    public float GetHoldingWeight()
    {
        float w = 0f;
        foreach (Item i in items) if (i != null) w += i.Stats != null ? i.Stats.weight : 1f;
        return w;
    }
}

/// <summary>What an item kind is: its use, wear and crafting properties.</summary>
public class ItemInfo
{
    public string id = "";
    public string fullName = "";
    public float weight = 1f;
    public bool usable, usableWithLMB;
    public bool wearable;
    public bool untradeable;
    public float wearableHitDurabilityLossMultiplier = 1f;
    public int wearSlotId;
    public string desiredWearLimb = "";
    public float slotRotation;
    /// <summary>What using the item on a limb does.</summary>
    public System.Action<Item, Limb> useLimbAction;
    public bool onlyHoldInHands;
    public bool destroyAtZeroCondition;
    public System.Collections.Generic.List<string> tags = new System.Collections.Generic.List<string>();
    public System.Collections.Generic.List<CraftingQuality> qualities = new System.Collections.Generic.List<CraftingQuality>();

    public bool HasTag(string tag) => tags.Contains(tag);
}

/// <summary>A battery kind: how much charge it holds.</summary>
public class BatteryInfo : ItemInfo
{
    public float maxCharge = 100f;
}

/// <summary>A quality a recipe asks of an ingredient (e.g. sharp 2).</summary>
public class CraftingQuality
{
    public string type = "";
    public float amount;
}

public class BatteryItem : MonoBehaviour
{
    public bool hasBattery = true;
    public string batteryType = "smallbattery";
    public float charge = 1f;
    public float maxCharge = 1f;
    public bool hasCharge => hasBattery && charge > 0f;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Update() { }

    public void UnloadBattery(bool silent) { hasBattery = false; charge = 0f; }
}

/// <summary>An item the trader sold: how long ago.</summary>
public class BoughtItem : MonoBehaviour
{
    public float time;
}

/// <summary>An item with a state machine of its own (e.g. a lamp on or off).</summary>
public class CustomItemBehaviour : MonoBehaviour
{
    public int state;
    public object[] data;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CryoActivate() { }
}

/// <summary>A plush toy: one of several looks and sounds.</summary>
public class PlushScript : MonoBehaviour
{
    public int index = -1;
    public Sprite[] possibleSprites = new Sprite[0];
    public AudioClip[] possibleSounds = new AudioClip[0];
    public AudioClip selectedSound;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake() { }
}

/// <summary>A worn item's look on the body.</summary>
public class Wearable : MonoBehaviour
{
    public void ClearSprites() { }
}

/// <summary>A torch, lamp or glowstick: its light goes out while it is stowed in a container.</summary>
public class LightItem : MonoBehaviour
{
    public UnityEngine.Rendering.Universal.Light2D light;
    public bool inContainer;
    /// <summary>Whether the light is switched on.</summary>
    public bool shouldEnable = true;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Update()
    {
        inContainer = transform.parent != null && transform.parent.GetComponent<Container>() != null;
        if (light != null) light.enabled = shouldEnable && !inContainer;
    }
}
