// Stand-in for the Unity engine's events module (UnityEngine.Events): listeners that a control invokes.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        /// <summary>Listeners set up in the scene (the game's build), named by their method; a scene builder adds them, code at runtime does not.</summary>
        readonly List<Delegate> persistent = new List<Delegate>();
        readonly Dictionary<int, UnityEventCallState> persistentStates = new Dictionary<int, UnityEventCallState>();
        public void SetPersistentListenerState(int index, UnityEventCallState state) => persistentStates[index] = state;
        public int GetPersistentEventCount() => persistent.Count;
        public string GetPersistentMethodName(int index) => persistent[index].Method.Name;
        public abstract void RemoveAllListeners();
        /// <summary>What the scene's event lists: kept by RemoveAllListeners, copied with the object.</summary>
        public void AddPersistentListener(Delegate call) => persistent.Add(call);
        /// <summary>The scene's listeners that are on, in their order (they run before those added at runtime).</summary>
        protected IEnumerable<Delegate> PersistentCalls()
        {
            for (int i = 0; i < persistent.Count; i++)
                if (!persistentStates.TryGetValue(i, out UnityEventCallState state) || state != UnityEventCallState.Off) yield return persistent[i];
        }
        protected void CopyPersistentFrom(UnityEventBase other)
        {
            persistent.Clear(); persistent.AddRange(other.persistent);
            persistentStates.Clear(); foreach (var s in other.persistentStates) persistentStates[s.Key] = s.Value;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public override void RemoveAllListeners() => calls.Clear();
        public void Invoke()
        {
            foreach (Delegate p in new List<Delegate>(PersistentCalls())) ((UnityAction)p)();
            foreach (UnityAction a in calls.ToArray()) a();
        }
        internal void CopyFrom(UnityEvent other) { calls.Clear(); calls.AddRange(other.calls); CopyPersistentFrom(other); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public override void RemoveAllListeners() => calls.Clear();
        public void Invoke(T0 arg0)
        {
            foreach (Delegate p in new List<Delegate>(PersistentCalls())) ((UnityAction<T0>)p)(arg0);
            foreach (UnityAction<T0> a in calls.ToArray()) a(arg0);
        }
        internal void CopyFrom(UnityEvent<T0> other) { calls.Clear(); calls.AddRange(other.calls); CopyPersistentFrom(other); }
    }
}
