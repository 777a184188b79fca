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
        /// <summary>Listeners set up in the scene (the game's build); the stand-in keeps none, so only the state is held.</summary>
        readonly Dictionary<int, UnityEventCallState> persistentStates = new Dictionary<int, UnityEventCallState>();
        public void SetPersistentListenerState(int index, UnityEventCallState state) => persistentStates[index] = state;
        public int GetPersistentEventCount() => 0;
        public string GetPersistentMethodName(int index) => "";
        public abstract void RemoveAllListeners();
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveListener(UnityAction call) => calls.Remove(call);
        public override void RemoveAllListeners() => calls.Clear();
        public void Invoke() { foreach (UnityAction a in calls.ToArray()) a(); }
        internal void CopyFrom(UnityEvent other) { calls.Clear(); calls.AddRange(other.calls); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);
        public override void RemoveAllListeners() => calls.Clear();
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in calls.ToArray()) a(arg0); }
        internal void CopyFrom(UnityEvent<T0> other) { calls.Clear(); calls.AddRange(other.calls); }
    }
}
