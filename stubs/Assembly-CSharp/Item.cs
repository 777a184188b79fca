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

    public ItemInfo Stats = new ItemInfo();
    public void SetCondition(float value) { condition = Mathf.Clamp01(value); }
    /// <summary>The item kinds the game knows, by id.</summary>
    public static readonly System.Collections.Generic.Dictionary<string, ItemInfo> GlobalItems = new System.Collections.Generic.Dictionary<string, ItemInfo>();
    public static ItemInfo GetItem(string id) => id != null && GlobalItems.TryGetValue(id, out ItemInfo info) ? info : null;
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

public class WaterContainerItem : MonoBehaviour
{
}

/// <summary>A pour from one liquid container into another, finished after its time.</summary>
public class LiquidTransfer : MonoBehaviour
{
    public WaterContainerItem transferFrom, transferTo;
    public float ml;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Finish() { Destroy(this); }
}
