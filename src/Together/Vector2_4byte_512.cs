/*
 * Packs a Vector2 into two shorts for sending by memory copy, in steps of about 0.0156. A Vector3
 * converts by dropping z, and NaN packs to 0.
 */
using System;
using UnityEngine;

namespace Together;

/// <summary>A Vector2 in four bytes: each axis a short over -512..512 (steps of 512/32767).</summary>
public struct Vector2_4byte_512 : INetSerializeByMemcpy
{
    public const float Range = 512f;
    public short x;
    public short y;

    public static implicit operator Vector2_4byte_512(Vector2 v) => new Vector2_4byte_512 { x = Pack(v.x), y = Pack(v.y) };
    public static implicit operator Vector2(Vector2_4byte_512 v) => new Vector2(v.x * Range / short.MaxValue, v.y * Range / short.MaxValue);

    private static short Pack(float f)
    {
        if (float.IsNaN(f)) return 0;
        // 256 gives 16383.5, which rounds to even as 16384 and reads back as about 256.008.
        return (short)Math.Round(Mathf.Clamp(f / Range, -1f, 1f) * short.MaxValue);
    }

    public override string ToString() => ((Vector2)this).ToString();

    public static implicit operator Vector2_4byte_512(Vector3 v) => (Vector2)v;
    public static bool operator ==(Vector2_4byte_512 a, Vector2_4byte_512 b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2_4byte_512 a, Vector2_4byte_512 b) => !(a == b);
    public override bool Equals(object o) => o is Vector2_4byte_512 v && v == this;
    /// <summary>
    /// The ushort cast keeps a negative y from filling the high sixteen bits with its sign.
    /// </summary>
    public override int GetHashCode() => x << 16 | (ushort)y;
}
