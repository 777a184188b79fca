/*
 * Gives Body, ExplosionParams and DislocationMinigame extension methods that reach their members
 * through reflection, so callers compile without those members in the referenced game API. Each
 * member is looked up once, when the class first initializes, and cached in a static field. When a
 * lookup came back null, the method falls back to a fixed rule or value instead of invoking it.
 */
using System.Collections.Concurrent;
using System.Reflection;
using CasualtiesTogether;
using CasualtiesTogetherUtils;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;


namespace Together;

public static class FullgameCompatExtensions
{
    /// <summary>
    /// A null here makes CanRead fall back to the mindwipe check, so a body reads unless it is
    /// mindwiped.
    /// </summary>
    private static readonly MethodInfo _propCanRead =
        ReflectionHelp.PropertyGetter(typeof(Body), "canRead");

    private static readonly MethodInfo _propFinishSpot =
        ReflectionHelp.PropertyGetter(typeof(DislocationMinigame), "FinishSpot");

    private static readonly FieldInfo _fieldDismemberChance =
        ReflectionHelp.Field(typeof(ExplosionParams), "dismemberChance");

    private static readonly MethodInfo _methodHasHearingProtection =
        ReflectionHelp.Method(typeof(Body), "HasHearingProtection");

    public static bool CanRead(this Body b)
    {
        if (_propCanRead == null)
        {
            return !b.IsMindwiped();
        }

        // The getter takes no arguments and returns a boxed object, which the cast unboxes.
        return (bool) _propCanRead.Invoke(b, new object[0]);
    }

    public static float GetDismemberChance(this ExplosionParams ep)
    {
        if (_fieldDismemberChance == null)
        {
            // Without the field, every explosion reports a dismember chance of zero.
            return 0f;
        }

        return (float) _fieldDismemberChance.GetValue(ep);
    }

    public static void SetDismemberChance(this ExplosionParams ep, float value)
    {
        // A missing field or a null target makes the write a silent no-op.
        if (_fieldDismemberChance == null || ep == null)
        {
            return;
        }

        _fieldDismemberChance.SetValue(ep, value);
    }

    /// <summary>
    /// Match FullGame <c>Body.HasHearingProtection()</c> without compile-time API.
    /// </summary>
    public static bool MPHasHearingProtection(this Body b)
    {
        if (_methodHasHearingProtection == null)
        {
            return b.HasWearable("earmuffs");
        }

        return (bool)_methodHasHearingProtection.Invoke(b, new object[0]);
    }

    public static Vector2 GetFinishSpot(this DislocationMinigame dm)
    {
        if (_propFinishSpot == null || dm == null)
        {
            // This fixed point is used whenever the property is missing or no minigame is given.
            return new Vector2(375f, 54.6f);
        }

        return (Vector2)_propFinishSpot.Invoke(dm, new object[0]);
    }
}
