// Stand-in for the game's own classes (Assembly-CSharp): liquids, the containers that hold them, pours and
// the world's fluid grid.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>One liquid in a container: its kind and millilitres.</summary>
public class LiquidStack
{
    public string liquidId;
    public float amount;

    public LiquidStack(string liquidId, float amount)
    {
        this.liquidId = liquidId;
        this.amount = amount;
    }
}

/// <summary>A kind of liquid and the crafting qualities it gives.</summary>
public class LiquidType
{
    public string id = "";
    public List<CraftingQuality> qualities = new List<CraftingQuality>();

    /// <summary>The qualities, each scaled down when there is less than 100 ml.</summary>
    public List<CraftingQuality> GetScaledQualities(float amount)
    {
        var scaled = new List<CraftingQuality>();
        foreach (CraftingQuality q in qualities)
            scaled.Add(new CraftingQuality { type = q.type, amount = q.amount * Mathf.Min(1f, amount / 100f) });
        return scaled;
    }
}

/// <summary>Every liquid kind by id.</summary>
public static class Liquids
{
    public static Dictionary<string, LiquidType> Registry = new Dictionary<string, LiquidType>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void HighGradeStimulantStep(Limb limb) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LowGradeStimulantStep(Limb limb) { }
}

/// <summary>An item that holds liquids (a bottle, a syringe).</summary>
public class WaterContainerItem : MonoBehaviour
{
    public List<LiquidStack> stack = new List<LiquidStack>();
    public float capacity = 500f;

    public void DrainAll() { stack.Clear(); }

    public void AddLiquid(string liquid, float ml)
    {
        LiquidStack s = stack.Find(x => x.liquidId == liquid);
        if (s != null) s.amount += ml;
        else stack.Add(new LiquidStack(liquid, ml));
    }

    public float Total()
    {
        float t = 0f;
        foreach (LiquidStack s in stack) t += s.amount;
        return t;
    }

    /// <summary>How much each stack would give to drain amount ml of one liquid; empty when there is not enough.</summary>
    public List<float> CalculateDrainSingleLiquid(string liquidId, float amount)
    {
        var drained = new List<float>();
        float have = 0f;
        foreach (LiquidStack s in stack) if (s.liquidId == liquidId) have += s.amount;
        if (have < amount) return drained;
        float left = amount;
        foreach (LiquidStack s in stack)
        {
            float take = s.liquidId == liquidId ? Mathf.Min(s.amount, left) : 0f;
            left -= take;
            drained.Add(take);
        }
        return drained;
    }

    /// <summary>Injects the contents into a limb.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Inject(Limb limb, float amount)
    {
        float left = amount;
        foreach (LiquidStack s in stack) { float take = Mathf.Min(s.amount, left); s.amount -= take; left -= take; }
        stack.RemoveAll(s => s.amount <= 0f);
    }
}

/// <summary>A pour from one liquid container into another, finished after its time.</summary>
public class LiquidTransfer : MonoBehaviour
{
    public WaterContainerItem transferFrom, transferTo;
    public float ml;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Finish() { Destroy(this); }
}

/// <summary>The world's fluid grid: one liquid kind per block (0 none).</summary>
public class FluidManager : MonoBehaviour
{
    public static FluidManager main;
    public byte[,] fluid;

    void Awake() { main = this; }
    void OnDestroy() { if (main == this) main = null; }

    public byte GetLiquid(Vector2Int pos) => fluid != null && pos.x >= 0 && pos.y >= 0 && pos.x < fluid.GetLength(0) && pos.y < fluid.GetLength(1) ? fluid[pos.x, pos.y] : (byte)0;

    public void SetLiquid(Vector2Int pos, byte type)
    {
        if (fluid != null && pos.x >= 0 && pos.y >= 0 && pos.x < fluid.GetLength(0) && pos.y < fluid.GetLength(1)) fluid[pos.x, pos.y] = type;
    }

    public void StartFill(Vector2Int pos, byte type, int maxFill) => SetLiquid(pos, type);

    /// <summary>The liquid at a world position.</summary>
    public byte GetLiquid(Vector2 worldPos) => WorldGeneration.world != null ? GetLiquid(WorldGeneration.world.WorldToBlockPos(worldPos)) : (byte)0;
    public void SetLiquid(Vector2 worldPos, byte type) { if (WorldGeneration.world != null) SetLiquid(WorldGeneration.world.WorldToBlockPos(worldPos), type); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DrinkLiquid(Vector2Int pos, Body body) => SetLiquid(pos, 0);
}
