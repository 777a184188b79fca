/*
 * Holds a chunk coordinate in two bytes for sending by memory copy, with value equality so it can
 * serve as a dictionary key or set member.
 */
using UnityEngine;

namespace Together;

/// <summary>A chunk coordinate in two bytes.</summary>
public struct Vector2UInt8 : INetSerializeByMemcpy, System.IEquatable<Vector2UInt8>
{
    public byte x;
    public byte y;

    public Vector2UInt8(byte x, byte y)
    {
        this.x = x;
        this.y = y;
    }

    public static explicit operator Vector2UInt8(Vector2Int v) => new Vector2UInt8((byte)v.x, (byte)v.y);
    public static implicit operator Vector2Int(Vector2UInt8 v) => new Vector2Int(v.x, v.y);

    public bool Equals(Vector2UInt8 o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2UInt8 v && Equals(v);
    /// <summary>
    /// Each byte pair gets its own hash: (3, 5) gives 3*256+5 = 773.
    /// </summary>
    public override int GetHashCode() => x << 8 | y;
    public override string ToString() => $"({x}, {y})";
}
