using System;
using Together;
using UnityEngine;

namespace CasualtiesTogetherUtils
{
    /// <summary>Lookups between the game's objects and the multiplayer ones, and small value helpers for the wire.</summary>
    public static class Util_MPExtensions
    {
        public static bool TryGetNetBody(this Body body, out NetBody nb)
        {
            nb = null;
            return body != null && body.TryGetComponent(out nb);
        }

        public static bool TryGetNetBody(this ScavPlayer plr, out NetBody nb)
        {
            nb = plr != null ? plr.netBody : null;
            return nb != null;
        }

        public static NetBody GetNetBody(this Body body) => TryGetNetBody(body, out NetBody nb) ? nb : null;

        /// <summary>The player whose body this is.</summary>
        public static bool TryGetNetPlayer(this Body body, out ScavPlayer plr)
        {
            plr = null;
            return body != null && ScavPlayer.BodyToPlayerDict.TryGetValue(body, out plr) && plr != null;
        }

        /// <summary>A float as a short, multiplied by scale and clamped.</summary>
        public static short QuantizeFloatToShort(this float f, float scale) => (short)Mathf.Clamp(Mathf.RoundToInt(f * scale), short.MinValue, short.MaxValue);

        public static bool IsFinite(this Vector2 v) => !float.IsNaN(v.x) && !float.IsInfinity(v.x) && !float.IsNaN(v.y) && !float.IsInfinity(v.y);

        public static Vector2 Clamp(this Vector2 v, Vector2 min, Vector2 max) => new Vector2(Mathf.Clamp(v.x, min.x, max.x), Mathf.Clamp(v.y, min.y, max.y));

        public static byte ToByte(this bool b) => b ? (byte)1 : (byte)0;
        public static bool ToBool(this byte b) => b != 0;

        /// <summary>Types a message can carry as one value: primitives, strings, enums and the mod's plain wire structs.</summary>
        public static bool IsSimpleType(this Type t)
            => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(Vector2) || t == typeof(Vector3)
               || t == typeof(knetid) || typeof(INetSerializeByMemcpy).IsAssignableFrom(t) && t.IsValueType;
    
        public static bool TryGetNetBody(this Limb limb, out NetBody nb)
        {
            nb = null;
            return limb != null && limb.body != null && limb.body.TryGetNetBody(out nb);
        }

        public static NetBody GetNetBody(this Limb limb) => TryGetNetBody(limb, out NetBody nb) ? nb : null;
}
}
