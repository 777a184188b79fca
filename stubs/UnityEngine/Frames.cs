// Stand-in for the Unity engine's player loop: the frame driver that host/ and tests call. Each Step runs
// the systems of the player loop once: FixedUpdate, Update, coroutines, LateUpdate, OnGUI, the main camera's
// post-render callback (Camera.onPostRender) and custom systems.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Find(Type t, string name)
        {
            if (cache.TryGetValue((t, name), out MethodInfo m)) return m;
            for (Type k = t; k != null && k != typeof(MonoBehaviour) && m == null; k = k.BaseType)
                m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return cache[(t, name)] = m;
        }
        internal static void Call(Behaviour b, string name)
        {
            MethodInfo m = Find(b.GetType(), name);
            if (m == null) return;
            try
            {
                object r = m.Invoke(b, null);
                if (r is IEnumerator e && b is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }

    public static class Frames
    {
        sealed class Routine { public MonoBehaviour owner; public IEnumerator body; public Coroutine handle; public Stack<IEnumerator> stack = new Stack<IEnumerator>(); public object wait; public float until; public bool endOfFrame, fixedWait; }
        sealed class Timer { public float at; public Action action; public MonoBehaviour owner; public string method; public float repeat; }

        static readonly List<Routine> routines = new List<Routine>();
        static readonly List<Timer> timers = new List<Timer>();
        /// <summary>Systems added to the player loop (UnityEngine.LowLevel.PlayerLoop) run once a frame.</summary>
        public static event Action BeforeUpdate;

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator body)
        {
            if (body == null) return null;
            var r = new Routine { owner = owner, body = body, handle = new Coroutine() };
            r.stack.Push(body);
            routines.Add(r);
            Advance(r);
            return r.handle;
        }
        internal static void StopCoroutine(Coroutine c) => routines.RemoveAll(r => r.handle == c);
        internal static void StopAll(MonoBehaviour o) => routines.RemoveAll(r => ReferenceEquals(r.owner, o));
        internal static void Later(float t, Action a) => timers.Add(new Timer { at = Time.time + t, action = a });

        static void Advance(Routine r)
        {
            while (r.stack.Count > 0)
            {
                IEnumerator top = r.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); routines.Remove(r); r.handle.done = true; return; }
                if (!more) { r.stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { r.stack.Push(nested); continue; }
                r.wait = y;
                switch (y)
                {
                    case WaitForSeconds w: r.until = Time.time + w.seconds; break;
                    case WaitForSecondsRealtime w: r.until = Time.realtimeSinceStartup + w.waitTime; break;
                    case WaitForEndOfFrame _: r.endOfFrame = true; break;
                    case WaitForFixedUpdate _: r.fixedWait = true; break;
                }
                return;
            }
            routines.Remove(r);
            r.handle.done = true;
        }

        static bool Ready(Routine r)
        {
            switch (r.wait)
            {
                case null: return true;
                case WaitForSeconds _: return Time.time >= r.until;
                case WaitForSecondsRealtime _: return Time.realtimeSinceStartup >= r.until;
                case CustomYieldInstruction c: return !c.keepWaiting;
                case Coroutine c: return c.done;
                case AsyncOperation a: return a.isDone;
                default: return true;
            }
        }

        static void RunRoutines(Func<Routine, bool> which)
        {
            foreach (Routine r in routines.ToArray())
            {
                if (!routines.Contains(r)) continue;
                if (r.owner == null || !r.owner.gameObject.activeInHierarchy) { if (r.owner == null) routines.Remove(r); continue; }
                if (!which(r)) continue;
                r.endOfFrame = r.fixedWait = false;
                r.wait = null;
                Advance(r);
            }
        }

        static IEnumerable<Behaviour> Live() => Object.AllComponents(false).OfType<Behaviour>().Where(b => b.isActiveAndEnabled).ToArray();

        static void Send(string message)
        {
            foreach (Behaviour b in Live())
                if (b && b.isActiveAndEnabled && Messages.Find(b.GetType(), message) != null) Messages.Call(b, message);
        }

        /// <summary>Runs one frame: the systems of the current player loop (UnityEngine.LowLevel.PlayerLoop).</summary>
        public static void Step() => LowLevel.PlayerLoop.Run();

        /// <summary>The engine's own phases of a frame, as the systems of the default player loop.</summary>
        internal static LowLevel.PlayerLoopSystem DefaultLoop()
        {
            LowLevel.PlayerLoopSystem Sys(Type type, LowLevel.PlayerLoopSystem.UpdateFunction run) => new LowLevel.PlayerLoopSystem { type = type, updateDelegate = run };
            LowLevel.PlayerLoopSystem Phase(Type type, params LowLevel.PlayerLoopSystem[] subs) => new LowLevel.PlayerLoopSystem { type = type, subSystemList = subs };
            return Phase(typeof(Frames),
                Phase(typeof(PlayerLoop.Initialization),
                    Sys(typeof(PlayerLoop.Initialization.PlayerUpdateTime), Time.Advance),
                    Sys(typeof(PlayerLoop.Initialization.ScriptRunBehaviourStart), () => { foreach (Behaviour b in Live()) b.TryStart(); })),
                Phase(typeof(PlayerLoop.FixedUpdate),
                    Sys(typeof(PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate), () => Send("FixedUpdate")),
                    Sys(typeof(PlayerLoop.FixedUpdate.ScriptRunDelayedFixedFrameRate), () => RunRoutines(r => r.fixedWait))),
                Phase(typeof(PlayerLoop.PreUpdate),
                    Sys(typeof(PlayerLoop.PreUpdate.NewInputUpdate), () => { BeforeUpdate?.Invoke(); Input.BeginFrame(); })),
                Phase(typeof(PlayerLoop.Update),
                    Sys(typeof(PlayerLoop.Update.ScriptRunBehaviourUpdate), () => Send("Update")),
                    Sys(typeof(PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate), () => RunRoutines(r => !r.endOfFrame && !r.fixedWait && Ready(r))),
                    Sys(typeof(PlayerLoop.Update.ScriptRunDelayedTasks), RunTimers)),
                Phase(typeof(PlayerLoop.PreLateUpdate),
                    Sys(typeof(PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate), () => Send("LateUpdate"))),
                Phase(typeof(PlayerLoop.PostLateUpdate),
                    Sys(typeof(PlayerLoop.PostLateUpdate.PlayerUpdateCanvases), SendGUIEvents),
                    Sys(typeof(PlayerLoop.PostLateUpdate.FinishFrameRendering), () => { Camera cam = Camera.main; if (cam != null) Camera.onPostRender?.Invoke(cam); }),
                    Sys(typeof(PlayerLoop.PostLateUpdate.PlayerSendFrameComplete), () => { RunRoutines(r => r.endOfFrame); Input.EndFrame(); })));
        }

        /// <summary>OnGUI gets a ScrollWheel event while the wheel turns, then the frame's Repaint (mouse in GUI space, y down).</summary>
        static void SendGUIEvents()
        {
            var mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            if (Input.mouseScrollDelta != Vector2.zero)
            {
                Event.current = new Event { type = EventType.ScrollWheel, mousePosition = mouse, delta = new Vector2(Input.mouseScrollDelta.x, -Input.mouseScrollDelta.y) };
                Send("OnGUI");
            }
            Event.current = new Event { type = EventType.Repaint, mousePosition = mouse };
            Send("OnGUI");
            Event.current = null;
        }

        static void RunTimers()
        {
            foreach (Timer t in timers.ToArray())
            {
                if (Time.time < t.at) continue;
                if (t.owner != null)
                {
                    if (t.owner == null) { timers.Remove(t); continue; }
                    if (t.owner.isActiveAndEnabled) Messages.Call(t.owner, t.method);
                    if (t.repeat > 0f) { t.at += t.repeat; continue; }
                    timers.Remove(t);
                }
                else
                {
                    timers.Remove(t);
                    try { t.action(); } catch (Exception e) { Debug.LogException(e); }
                }
            }
        }

        public static void Run(int frames) { for (int i = 0; i < frames; i++) Step(); }

        /// <summary>Runs frames until the condition holds or the limit is reached; true if it held.</summary>
        public static bool RunUntil(Func<bool> done, int maxFrames)
        {
            for (int i = 0; i < maxFrames; i++) { if (done()) return true; Step(); }
            return done();
        }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction { internal bool done; }
    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
        public event Action<AsyncOperation> completed { add => value(this); remove { } }
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        readonly float until;
        public WaitForSecondsRealtime(float time) { waitTime = time; until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> p; public WaitUntil(Func<bool> predicate) { p = predicate; }
        public override bool keepWaiting => !p();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> p; public WaitWhile(Func<bool> predicate) { p = predicate; }
        public override bool keepWaiting => p();
    }
}
