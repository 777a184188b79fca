// Stand-in for the game's own Utils: makes objects from the game's prefabs (Resources paths).
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Utils
{
    /// <summary>A copy of the prefab at that path, placed in the world; null when the game has no such prefab.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject Create(string id, Vector2 pos, float rot)
    {
        GameObject prefab = Resources.Load<GameObject>(id);
        if (prefab == null) return null;
        GameObject go = Object.Instantiate(prefab, pos, Quaternion.Euler(0f, 0f, rot));
        go.SetActive(true);
        return go;
    }

    /// <summary>A copy of the prefab at that path under a parent; null when the game has no such prefab.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject Create(string id, Transform parent)
    {
        GameObject prefab = Resources.Load<GameObject>(id);
        if (prefab == null) return null;
        GameObject go = Object.Instantiate(prefab, parent, false);
        go.SetActive(true);
        return go;
    }

    /// <summary>The body a game object belongs to: its own, a limb's, or one in its parents.</summary>
    public static bool GetBody(GameObject go, out Body body)
    {
        body = null;
        if (go == null) return false;
        Limb limb = go.GetComponent<Limb>();
        body = limb != null && limb.body != null ? limb.body : go.GetComponentInParent<Body>();
        return body != null;
    }
}
