/*
 * Stores a block position in four bytes for sending by memory copy; converting from Vector2Int
 * must be explicit because it narrows, while widening back is exact.
 */
using UnityEngine;

namespace Together;

/// <summary>A block position in two shorts.</summary>
public struct Vector2Int16 : INetSerializeByMemcpy
{
    public short x;
    public short y;

    public Vector2Int16(short x, short y)
    {
        this.x = x;
        this.y = y;
    }

    public static explicit operator Vector2Int16(Vector2Int v) => new Vector2Int16((short)v.x, (short)v.y);
    public static implicit operator Vector2Int(Vector2Int16 v) => new Vector2Int(v.x, v.y);

    public override string ToString() => $"({x}, {y})";
}
