/*
 * Holds a liquid id and millilitre amount with value equality, and packs float amounts into 16-bit
 * whole numbers.
 */
using System;
using UnityEngine;

namespace Together;

public struct LiquidStackPart
{
    public byte LiquidId;
    public float LiquidMl;

    /// <summary>
    /// Non-positive input gives 0, any positive input gives at least 1 (0.3 becomes 1), and large
    /// values clamp (70000 becomes 65535).
    /// </summary>
    public static ushort Pack(float amount)
    {
        if (amount <= 0f)
        {
            return 0;
        }
        if (amount < 1f)
        {
            return 1;
        }
        var rounded = Mathf.RoundToInt(amount);
        if (rounded < 1)
        {
            rounded = 1;
        }
        if (rounded > ushort.MaxValue)
        {
            rounded = ushort.MaxValue;
        }
        return (ushort)rounded;
    }
    /// <summary>
    /// Compares both fields exactly, consistent with the hash below.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (!(obj is LiquidStackPart))
        {
            return false;
        }
        var other = (LiquidStackPart)obj;
        return other.LiquidId == LiquidId &&
               other.LiquidMl == LiquidMl;
    }
    public override int GetHashCode() => HashCode.Combine(LiquidId, LiquidMl);
}
