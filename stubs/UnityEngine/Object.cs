// Stand-in for the Unity engine (UnityEngine.CoreModule): the object model that the mod's code runs on.
// Plain: objects live in memory, Destroy marks them dead at once and detaches them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int _nextId = 1;
        readonly int _id = System.Threading.Interlocked.Increment(ref _nextId);
        internal bool destroyed;
        string _name = "";
        public HideFlags hideFlags { get; set; }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public int GetInstanceID() => _id;
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        /// <summary>
        /// Unity defers Destroy until after the current frame's update loop, so the object stays
        /// usable until then; this stub destroys at once.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void Destroy(Object obj, float t)
        {
            if (t <= 0f) { DestroyImmediate(obj); return; }
            Frames.Later(t, () => DestroyImmediate(obj));
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            // allowDestroyingAssets is ignored here, so assets are destroyed like any other
            // object; Unity refuses to destroy an asset unless that argument is true.
            if (ReferenceEquals(obj, null) || obj.destroyed) return;
            obj.OnDestroyed();
        }
        internal virtual void OnDestroyed() { destroyed = true; }
        /// <summary>
        /// Empty body: Unity keeps the target's root GameObject alive across scene loads, while
        /// here the call has no effect.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            t?.SetParent(parent, worldPositionStays);
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Instantiate((Object)original, position, rotation, parent);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            Object copy = Instantiate(original, parent);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }
        public static Object Instantiate(Object original)
        {
            if (original is GameObject go) { GameObject made = go.Clone(null); if (Resources.IsPrefab(go)) made.SetActive(true); return made; }
            if (original is Component c) return c.gameObject.Clone(null).GetComponent(c.GetType());
            var copy = (Object)original.MemberwiseClone();
            copy.GetType();
            return copy;
        }
        public static Object Instantiate(Object original, Transform parent) => Instantiate<Object>(original, parent);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Instantiate<Object>(original, position, rotation);

        internal static IEnumerable<Component> AllComponents(bool includeInactive) =>
            GameObject.All.Where(g => !g.destroyed && (includeInactive || g.activeInHierarchy)).SelectMany(g => g.components).Where(c => !c.destroyed);

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
        public static Object FindObjectOfType(Type type, bool includeInactive) => FindObjectsOfType(type, includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        /// <summary>
        /// sortMode is ignored, so InstanceID does not sort the result as it does in Unity.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(inactive == FindObjectsInactive.Include);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            if (type == typeof(GameObject) || type == typeof(Object))
                return GameObject.All.Where(g => !g.destroyed && (includeInactive || g.activeInHierarchy)).Cast<Object>()
                    .Concat(type == typeof(Object) ? AllComponents(includeInactive).Cast<Object>() : Enumerable.Empty<Object>()).ToArray();
            return AllComponents(includeInactive).Where(type.IsInstanceOfType).Cast<Object>().ToArray();
        }
    }
}
