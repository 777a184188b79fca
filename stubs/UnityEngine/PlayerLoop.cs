// Stand-in for the Unity engine's player loop API (UnityEngine.LowLevel): the tree of systems that the frame
// driver (Frames.Step) runs once a frame, and the marker types that name the engine's own systems in it.
using System;

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        public override string ToString() => type != null ? type.Name : "";
    }

    public static class PlayerLoop
    {
        static PlayerLoopSystem current = Frames.DefaultLoop();
        public static PlayerLoopSystem GetCurrentPlayerLoop() => current;
        public static void SetPlayerLoop(PlayerLoopSystem loop) => current = loop;

        /// <summary>Runs one frame: each system's delegate, then its subsystems, in order.</summary>
        internal static void Run() => Run(current);

        static void Run(PlayerLoopSystem system)
        {
            if (system.updateDelegate != null)
            {
                try { system.updateDelegate(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            if (system.subSystemList == null) return;
            foreach (PlayerLoopSystem sub in system.subSystemList) Run(sub);
        }
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct Initialization { public struct PlayerUpdateTime { } public struct ScriptRunBehaviourStart { } }
    public struct FixedUpdate { public struct ScriptRunBehaviourFixedUpdate { } public struct ScriptRunDelayedFixedFrameRate { } }
    public struct PreUpdate { public struct NewInputUpdate { } }
    public struct Update { public struct ScriptRunBehaviourUpdate { } public struct ScriptRunDelayedDynamicFrameRate { } public struct ScriptRunDelayedTasks { } }
    public struct PreLateUpdate { public struct ScriptRunBehaviourLateUpdate { } }
    public struct PostLateUpdate { public struct PlayerUpdateCanvases { } public struct PlayerSendFrameComplete { } public struct FinishFrameRendering { } }
}
