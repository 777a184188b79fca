// Stand-in for the game's own classes (Assembly-CSharp): the game's helper that spawns a prefab by path.
using UnityEngine;

public static class Utils
{
    /// <summary>Spawns the prefab at a Resources path; a path with no asset gives an empty object of that name.</summary>
    public static GameObject Create(string path, Vector2 pos, float rotation)
    {
        var prefab = Resources.Load<GameObject>(path);
        GameObject go = prefab != null ? Object.Instantiate(prefab) : new GameObject(path.Substring(path.LastIndexOf('/') + 1));
        go.transform.position = pos;
        return go;
    }
}
