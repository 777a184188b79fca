// Stand-in for the Unity engine: GameObject, Component, Behaviour and MonoBehaviour with their messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool _activeSelf = true;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public Scene scene => SceneManager.GetActiveScene();
        public bool isStatic { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Array.Empty<Type>()) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            AddComponent(typeof(Transform));
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !destroyed && !dying && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) HierarchyActiveChanged(!was);
        }

        internal void HierarchyActiveChanged(bool nowActive)
        {
            foreach (Component c in components.ToArray())
                if (c is Behaviour b) b.ActiveChanged(nowActive);
            foreach (Transform child in transform.children.ToArray())
                if (child.gameObject._activeSelf) child.gameObject.HierarchyActiveChanged(nowActive);
        }

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type) && components.Count > 0)
            {
                if (type.IsInstanceOfType(transform)) return transform;
                // As in the engine, a RectTransform takes the place of the plain Transform.
                var t = (Transform)Activator.CreateInstance(type, true);
                t.go = this;
                t.TakePlaceOf(transform);
                components[0] = t;
                return t;
            }
            // UI components need a RectTransform, as in the engine.
            if (type == typeof(Canvas) || typeof(EventSystems.UIBehaviour).IsAssignableFrom(type)) AddComponent(typeof(RectTransform));
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            c.name = name;
            components.Add(c);
            if (c is Behaviour b) b.Added();
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(string type) => components.FirstOrDefault(c => !c.destroyed && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public int GetComponentCount() => components.Count(c => !c.destroyed);
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform.children.ToArray())
                foreach (GameObject g in child.gameObject.SelfAndDescendants(includeInactive)) yield return g;
        }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) =>
            SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> result) => GetComponentsInChildren(false, result);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        internal IEnumerable<GameObject> SelfAndAncestors()
        {
            for (Transform t = transform; t != null; t = t.parent) yield return t.gameObject;
        }
        public Component GetComponentInParent(Type type, bool includeInactive = false) =>
            SelfAndAncestors().Where(g => includeInactive || g.activeInHierarchy).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false) =>
            SelfAndAncestors().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.GetComponents(type)).ToArray();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => GetComponentsInParent(typeof(T), includeInactive).Cast<T>().ToArray();

        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (Component c in components.ToArray())
            {
                var m = c.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (m != null) m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { value });
            }
        }
        public void SendMessage(string method, SendMessageOptions options) => SendMessage(method, null, options);
        public void BroadcastMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (GameObject g in SelfAndDescendants(false).ToArray()) g.SendMessage(method, value, options);
        }

        public static GameObject Find(string name)
        {
            if (name != null && name.Contains("/"))
            {
                string[] parts = name.Trim('/').Split('/');
                foreach (GameObject root in All.Where(g => !g.destroyed && g.activeInHierarchy && g.transform.parent == null && g.name == parts[0]))
                {
                    Transform t = root.transform.Find(string.Join("/", parts.Skip(1)));
                    if (parts.Length == 1) return root;
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return All.FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.name == name);
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        public static GameObject FindGameObjectWithTag(string tag) => All.FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.tag == tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => All.Where(g => !g.destroyed && g.activeInHierarchy && g.tag == tag).ToArray();
        public static GameObject CreatePrimitive(PrimitiveType type) => new GameObject(type.ToString());

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name + (parent == null ? "(Clone)" : ""), transform.GetType() == typeof(Transform) ? Type.EmptyTypes : new[] { transform.GetType() });
            copy._activeSelf = _activeSelf;
            copy.tag = tag; copy.layer = layer;
            copy.transform.CopyFrom(transform);
            var map = new Dictionary<object, object> { [this] = copy, [transform] = copy.transform };
            var pairs = new List<(Component, Component)>();
            foreach (Component c in components.Skip(1).Where(c => !c.destroyed))
            {
                var n = (Component)c.MemberwiseCloneInternal();
                n.go = copy; n.destroyed = false;
                copy.components.Add(n);
                map[c] = n;
                pairs.Add((c, n));
            }
            foreach (Transform child in transform.children.ToArray())
            {
                GameObject cc = child.gameObject.Clone(copy.transform);
                cc.transform.SetParent(copy.transform, false);
                cc.name = child.gameObject.name;
            }
            foreach (var (_, n) in pairs) if (n is Behaviour b) b.Cloned();
            return copy;
        }

        internal bool dying;
        internal override void OnDestroyed()
        {
            if (dying) return;
            dying = true;
            Transform t = transform;
            foreach (Transform child in t.children.ToArray()) child.gameObject.OnDestroyed();
            foreach (Component c in Enumerable.Reverse(components.ToArray())) c.OnDestroyed();
            t.SetParent(null);
            base.OnDestroyed();
            All.Remove(this);
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.tag == t;
        internal object MemberwiseCloneInternal() => MemberwiseClone();

        public Component GetComponent(Type type) => go.GetComponent(type);
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(string type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => go.TryGetComponent(type, out component);
        public Component[] GetComponents(Type type) => go.GetComponents(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => go.GetComponents(results);
        public Component GetComponentInChildren(Type t, bool includeInactive = false) => go.GetComponentInChildren(t, includeInactive);
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive = false) => go.GetComponentsInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => go.GetComponentsInChildren(includeInactive, result);
        public void GetComponentsInChildren<T>(List<T> result) => go.GetComponentsInChildren(result);
        public Component GetComponentInParent(Type t, bool includeInactive = false) => go.GetComponentInParent(t, includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
        public Component[] GetComponentsInParent(Type t, bool includeInactive = false) => go.GetComponentsInParent(t, includeInactive);
        public T[] GetComponentsInParent<T>() => go.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => go.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => go.SendMessage(method, value, options);
        public void BroadcastMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => go.BroadcastMessage(method, value, options);

        internal override void OnDestroyed()
        {
            if (destroyed) return;
            if (this is Transform && go != null && !go.dying) { go.OnDestroyed(); return; }
            if (this is Behaviour b) b.Removed();
            base.OnDestroyed();
            go?.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        internal bool awoken, started, onEnabled;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (go != null && go.activeInHierarchy && awoken) { if (value) Enable(); else Disable(); }
            }
        }
        public bool isActiveAndEnabled => _enabled && go != null && go.activeInHierarchy;

        internal void Added()
        {
            if (go.activeInHierarchy) { Wake(); if (_enabled && !destroyed) Enable(); }
        }
        internal void Cloned() { awoken = started = onEnabled = false; Added(); }
        void Wake() { if (awoken) return; awoken = true; Messages.Call(this, "Awake"); }
        void Enable() { if (onEnabled) return; onEnabled = true; Messages.Call(this, "OnEnable"); }
        void Disable() { if (!onEnabled) return; onEnabled = false; Messages.Call(this, "OnDisable"); }
        internal void ActiveChanged(bool nowActive)
        {
            if (nowActive) { Wake(); if (_enabled) Enable(); }
            else if (_enabled) Disable();
        }
        internal void Removed()
        {
            if (onEnabled) Disable();
            if (awoken) Messages.Call(this, "OnDestroy");
            if (this is MonoBehaviour m) m.StopAllCoroutines();
        }
        internal void TryStart()
        {
            if (started || !awoken || !isActiveAndEnabled) return;
            started = true;
            Messages.Call(this, "Start");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;
        public static void print(object message) => Debug.Log(message);

        public Coroutine StartCoroutine(IEnumerator routine) => Frames.StartCoroutine(this, routine);
        public Coroutine StartCoroutine(string methodName) =>
            StartCoroutine((IEnumerator)GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).Invoke(this, null));
        public Coroutine StartCoroutine(string methodName, object value) =>
            StartCoroutine((IEnumerator)GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).Invoke(this, new[] { value }));
        public void StopCoroutine(Coroutine routine) => Frames.StopCoroutine(routine);
        public void StopCoroutine(IEnumerator routine) => Frames.StopCoroutine(this, routine);
        public void StopCoroutine(string methodName) { }
        public void StopAllCoroutines() => Frames.StopAll(this);
        public void Invoke(string methodName, float time) => Frames.Later(time, () => { if (this) Messages.Call(this, methodName); });
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Frames.Repeat(this, methodName, time, repeatRate);
        public void CancelInvoke() => Frames.CancelRepeats(this, null);
        public void CancelInvoke(string methodName) => Frames.CancelRepeats(this, methodName);
        public bool IsInvoking(string methodName) => Frames.IsRepeating(this, methodName);
    }
}
