/*
 * Shared geometry helpers for the multiplayer code. Each DistanceCheck overload reduces its inputs
 * to 2D positions and compares the squared distance with dist squared, so no square root is taken.
 * The Component and SyncInfo overloads return false when a needed reference is null.
 */
using UnityEngine;

namespace Together;

/// <summary>Small maths the multiplayer code shares: distance checks that avoid square roots, clamps.</summary>
public static class KM
{
    /// <summary>True when a and b are at most dist apart.</summary>
    public static bool DistanceCheck(in Vector2 a, in Vector2 b, float dist) => (a - b).sqrMagnitude <= dist * dist;
    /// <summary>
    /// The Vector2 cast drops z, so (0,0,5) and (3,4,0) count as 5 apart, and a check with dist 5
    /// passes.
    /// </summary>
    public static bool DistanceCheck(in Vector3 a, in Vector3 b, float dist) => DistanceCheck((Vector2)a, (Vector2)b, dist);
    public static bool DistanceCheck(in Vector3 a, in Vector2 b, float dist) => DistanceCheck((Vector2)a, b, dist);
    public static bool DistanceCheck(in Vector2 a, in Vector3 b, float dist) => DistanceCheck(a, (Vector2)b, dist);
    public static bool DistanceCheck(Component a, Component b, float dist)
        => a != null && b != null && DistanceCheck((Vector2)a.transform.position, (Vector2)b.transform.position, dist);
    public static bool DistanceCheck(NetBody a, Body b, float dist) => a != null && DistanceCheck(a.body, b, dist);

    public static float DistanceSqr(Vector2 a, Vector2 b) => (a - b).sqrMagnitude;

    /// <summary>Clamps to -1..1.</summary>
    public static float Clamp11(float v) => v < -1f ? -1f : v > 1f ? 1f : v;

    public static Vector2 ClampLength(Vector2 v, float max) => Vector2.ClampMagnitude(v, max);

    /// <summary>
    /// The cast truncates toward zero: 2.7 becomes 2 and -2.7 becomes -2.
    /// </summary>
    public static int ToInt(float f) => (int)f;

    public static Vector2Int ToInt(Vector2 v) => new Vector2Int((int)v.x, (int)v.y);
    /// <summary>
    /// Also false when the SyncInfo has no game object.
    /// </summary>
    public static bool DistanceCheck(in Body a, in SyncInfo b, float dist) => a != null && b != null && b.go != null && DistanceCheck((Vector2)a.transform.position, (Vector2)b.go.transform.position, dist);
}
