// Stand-in for the Unity engine's events module (UnityEngine.Events): persistent and runtime listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    public abstract class UnityEventBase
    {
        /// <summary>Listeners set up in the scene (persistent): each can be switched off by index.</summary>
        internal readonly List<(Delegate call, UnityEventCallState state)> persistent = new List<(Delegate, UnityEventCallState)>();
        internal readonly List<Delegate> runtime = new List<Delegate>();
        public int GetPersistentEventCount() => persistent.Count;
        public void SetPersistentListenerState(int index, UnityEventCallState state)
        {
            if (index < 0 || index >= persistent.Count) return;
            persistent[index] = (persistent[index].call, state);
        }
        public void RemoveAllListeners() => runtime.Clear();
        /// <summary>Adds a listener as the scene would (a persistent one), for the game's own buttons.</summary>
        public void AddPersistentListener(Delegate call) => persistent.Add((call, UnityEventCallState.RuntimeOnly));
        protected IEnumerable<Delegate> Calls()
        {
            foreach (var p in persistent.ToArray()) if (p.state != UnityEventCallState.Off) yield return p.call;
            foreach (var d in runtime.ToArray()) yield return d;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => runtime.Add(call);
        public void RemoveListener(UnityAction call) => runtime.Remove(call);
        public void Invoke() { foreach (Delegate d in Calls()) ((UnityAction)d)(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => runtime.Add(call);
        public void RemoveListener(UnityAction<T0> call) => runtime.Remove(call);
        public void Invoke(T0 arg) { foreach (Delegate d in Calls()) ((UnityAction<T0>)d)(arg); }
    }
}
