/*
 * Converts Unity's float and byte colours into a three-byte RGB value marked for memcpy
 * serialisation, dropping alpha, and back to colours that are fully opaque.
 */
using UnityEngine;

namespace Together;

/// <summary>A colour in three bytes, without alpha.</summary>
public struct Color24 : INetSerializeByMemcpy
{
    public byte r;
    public byte g;
    public byte b;

    public Color24(byte r, byte g, byte b)
    {
        this.r = r;
        this.g = g;
        this.b = b;
    }

    /// <summary>
    /// Each channel is scaled by 255, rounded and clamped, so 0.5 gives 128 and an out-of-range 1.2
    /// gives 255.
    /// </summary>
    public static explicit operator Color24(Color c) => new Color24((byte)Mathf.Clamp(Mathf.RoundToInt(c.r * 255f), 0, 255), (byte)Mathf.Clamp(Mathf.RoundToInt(c.g * 255f), 0, 255), (byte)Mathf.Clamp(Mathf.RoundToInt(c.b * 255f), 0, 255));
    /// <summary>
    /// Alpha comes back as 1, so a translucent colour that goes through Color24 returns opaque.
    /// </summary>
    public static implicit operator Color(Color24 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, 1f);
    public static explicit operator Color24(Color32 c) => new Color24(c.r, c.g, c.b);
    public static explicit operator Color32(Color24 c) => new Color32(c.r, c.g, c.b, 255);

    /// <summary>
    /// For example, (255, 128, 0) gives "#FF8000"; ToHexString gives the same digits without the
    /// '#'.
    /// </summary>
    public override string ToString() => $"#{r:X2}{g:X2}{b:X2}";

    /// <summary>The colour as RRGGBB hex digits, for rich-text colour tags.</summary>
    public string ToHexString() => $"{r:X2}{g:X2}{b:X2}";
}
