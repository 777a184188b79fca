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
        /// <summary>
        /// This stub always returns the active scene, while Unity returns the scene the object
        /// belongs to.
        /// </summary>
        public Scene scene => SceneManager.GetActiveScene();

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
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public int GetComponentCount() => components.Count(c => !c.destroyed);
        public Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();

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

        /// <summary>
        /// The options argument is ignored, so no error is reported when no component has the
        /// method. Unity logs an error under RequireReceiver.
        /// </summary>
        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (Component c in components.ToArray())
            {
                var m = c.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (m != null) m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { value });
            }
        }

        internal GameObject Clone(Transform parent)
        {
            // A root copy made with a parent gets no "(Clone)" suffix here. Unity adds the suffix
            // whether or not a parent is given.
            var copy = new GameObject(name + (parent == null ? "(Clone)" : ""), transform.GetType() == typeof(Transform) ? Type.EmptyTypes : new[] { transform.GetType() });
            copy._activeSelf = _activeSelf;
            copy.tag = tag; copy.layer = layer;
            copy.transform.CopyFrom(transform);
            var map = new Dictionary<object, object> { [this] = copy, [transform] = copy.transform };
            var pairs = new List<(Component, Component)>();
            foreach (Component c in components.Skip(1).Where(c => !c.destroyed))
            {
                // Fields are copied shallowly, so a field that refers to another component or
                // object of the original still points at the original. Unity's Instantiate points
                // such references at the matching parts of the copy.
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
        internal object MemberwiseCloneInternal() => MemberwiseClone();
        public T GetComponent<T>() => go.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => go.SendMessage(method, value, options);

        internal override void OnDestroyed()
        {
            if (destroyed) return;
            // In this stub, destroying a Transform destroys its whole GameObject. Unity refuses to
            // destroy a Transform and logs an error.
            if (this is Transform && go != null && !go.dying) { go.OnDestroyed(); return; }
            if (this is Behaviour b) b.Removed();
            base.OnDestroyed();
            // The game destroys at the frame's end: until then a destroyed object's transform still reads where it was.
            if (!(this is Transform)) go?.components.Remove(this);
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

        /// <summary>
        /// This stub starts the routine and runs its first step even when the GameObject is
        /// inactive. Unity logs an error and returns null in that case.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Frames.StartCoroutine(this, routine);
        public Coroutine StartCoroutine(string methodName) =>
            StartCoroutine((IEnumerator)GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).Invoke(this, null));
        public Coroutine StartCoroutine(string methodName, object value) =>
            StartCoroutine((IEnumerator)GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).Invoke(this, new[] { value }));
        public void StopCoroutine(Coroutine routine) => Frames.StopCoroutine(routine);
        public void StopAllCoroutines() => Frames.StopAll(this);
        public void Invoke(string methodName, float time) => Frames.Later(time, () => { if (this) Messages.Call(this, methodName); });
    }
}
