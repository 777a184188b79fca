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

    /// <summary>Starts patching a prosthesis' holes with a repair kit (holeCount patches in the kit).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void TryProsthesisRepair(Limb limb, Item item, int holeCount)
    {
        if (limb == null || item == null || !limb.HasProsthetic() || MinigameBase.main == null) return;
        MinigameBase.main.currentItem = item;
        MinigameBase.main.StartMinigame(new ProsthesisRepairMinigame(limb, holeCount));
    }
}

/// <summary>An item that holds liquids (bags, bottles, syringes).</summary>
public class WaterContainerItem : MonoBehaviour
{
    public readonly System.Collections.Generic.Dictionary<string, float> liquids = new System.Collections.Generic.Dictionary<string, float>();
    public void DrainAll() { liquids.Clear(); }
    public void AddLiquid(string liquid, float ml) { liquids[liquid] = (liquids.TryGetValue(liquid, out float had) ? had : 0f) + ml; }
}

/// <summary>An item just dropped in the world; forceOn keeps it shown as new.</summary>
public class FreshItemDrop : MonoBehaviour
{
    public bool forceOn;
}

public class Container : MonoBehaviour
{
}

public class BatteryItem : MonoBehaviour
{
    public bool hasBattery = true;
    public string batteryType = "smallbattery";
    public float charge = 1f;
    public bool hasCharge => hasBattery && charge > 0f;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Update() { }
}

/// <summary>A pour from one liquid container into another, finished after its time.</summary>
public class LiquidTransfer : MonoBehaviour
{
    public WaterContainerItem transferFrom, transferTo;
    public float ml;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Finish() { Destroy(this); }
}
