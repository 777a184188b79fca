// Stand-in for the Unity engine: ScriptableObject and Resources. Resources.Load of a name with no asset gives
// null; a caller may register an asset under a name first.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type t)
        {
            var so = (ScriptableObject)Activator.CreateInstance(t, true);
            t.GetMethod("Awake", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(so, null);
            return so;
        }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Makes an asset loadable under a path (what the game's build would hold).</summary>
        public static void Register(string path, Object asset)
        {
            assets[path] = asset;
            if (asset is GameObject prefab) { prefabs.Add(prefab); OutOfScene(prefab); }
        }
        /// <summary>A prefab is an asset, not a scene object: finding objects of a type never returns it or its children.</summary>
        static void OutOfScene(GameObject go)
        {
            GameObject.All.Remove(go);
            foreach (Transform child in go.transform) OutOfScene(child.gameObject);
        }
        /// <summary>The registered prefabs: kept switched off here, their copies come out switched on.</summary>
        static readonly HashSet<Object> prefabs = new HashSet<Object>();
        internal static bool IsPrefab(Object o) => prefabs.Contains(o);
        public static Object Load(string path) => assets.TryGetValue(path, out Object o) && o ? o : null;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Object Load(string path, Type systemTypeInstance) { Object o = Load(path); return systemTypeInstance.IsInstanceOfType(o) ? o : null; }
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object[] LoadAll(string path) => assets.Where(p => p.Key.StartsWith(path, StringComparison.OrdinalIgnoreCase) && p.Value).Select(p => p.Value).ToArray();
        public static Object[] LoadAll(string path, Type type) => LoadAll(path).Where(type.IsInstanceOfType).ToArray();
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path).OfType<T>().ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
        /// <summary>The engine's built-in assets (fonts): the stand-in has none.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => Load<T>(path);
    }
}
