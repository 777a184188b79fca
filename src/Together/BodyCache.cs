/*
 * Patches Body.Update and Body.HandlePeriodicChecks so their GetComponent lookups for Painkillers
 * and MindwipeScript go through a per-body cache. Each transpiler hands Swap the component type
 * and the name of the static lookup that replaces the first matching generic call. Both lookups
 * share one Slot per body, keyed by instance id. A slot remembers the component once found, and
 * the frame of its last failed lookup.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using DraraVan;
using UnityEngine;

namespace Together
{
    // Caches GetComponent results per body. A miss is retried at most once
    // every RetryFrames frames.
    [HarmonyPatch]
    internal static class BodyCache
    {
        internal static Painkillers Painkillers(Body body)
        {
            var slot = SlotFor(body);
            if (slot.Pain != null) return slot.Pain;
            // PainFrame starts at -999, so the first lookup always runs. After a miss at frame
            // 100, calls on frames 101 to 144 return null, and frame 145 tries GetComponent again.
            if (Time.frameCount - slot.PainFrame < RetryFrames) return null;
            slot.PainFrame = Time.frameCount;
            return slot.Pain = body.GetComponent<Painkillers>();
        }

        internal static MindwipeScript Mindwipe(Body body)
        {
            var slot = SlotFor(body);
            if (slot.Wipe != null) return slot.Wipe;
            // The same throttle as Painkillers, with its own frame counter, so a miss on one
            // component never delays the other.
            if (Time.frameCount - slot.WipeFrame < RetryFrames) return null;
            slot.WipeFrame = Time.frameCount;
            return slot.Wipe = body.GetComponent<MindwipeScript>();
        }

        [HarmonyPatch(typeof(Body), "Update"), HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Update(IEnumerable<CodeInstruction> instructions)
            => Swap(instructions, typeof(Painkillers), nameof(Painkillers));

        [HarmonyPatch(typeof(Body), "HandlePeriodicChecks"), HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Periodic(IEnumerable<CodeInstruction> instructions)
            => Swap(instructions, typeof(MindwipeScript), nameof(Mindwipe));

        static IEnumerable<CodeInstruction> Swap(IEnumerable<CodeInstruction> instructions,
            System.Type component, string method)
        {
            var call = AccessTools.Method(typeof(BodyCache), method);
            bool found = false;
            foreach (var i in instructions)
            {
                // Only the first call in the method whose first generic argument is the given
                // component type is rewritten; later matches are passed through unchanged.
                if (!found && i.opcode == OpCodes.Callvirt
                           && i.operand is MethodInfo mi
                           && mi.IsGenericMethod
                           && mi.GetGenericArguments()[0] == component)
                {
                    // The body instance that was on the stack for the instance call becomes the
                    // static method's single Body argument, so the stack stays balanced.
                    i.opcode = OpCodes.Call;
                    i.operand = call;
                    found = true;
                }
                yield return i;
            }

            // The warning is written only after the whole method has been enumerated; when nothing
            // matched, the instructions are returned unchanged.
            if (!found) OptimizerMain.Log?.LogWarning("[GallanixV5Opt] body cache missed " + component.Name);
        }

        static Slot SlotFor(Body body)
        {
            int id = body.GetInstanceID();
            if (!Slots.TryGetValue(id, out var slot))
            {
                slot = new Slot();
                // Pruning runs only when a new id is about to be added, and it receives
                // _prunePendingAt by reference so it can update that value.
                StaleIds.Prune<Body, Slot>(Slots, ref _prunePendingAt);
                Slots[id] = slot;
            }
            return slot;
        }

        const int RetryFrames = 45;
        static readonly Dictionary<int, Slot> Slots = new Dictionary<int, Slot>(16);
        static int _prunePendingAt = 8;

        sealed class Slot
        {
            internal Painkillers Pain;
            internal MindwipeScript Wipe;
            /// <summary>
            /// -999 lies far enough in the past to clear the 45-frame throttle on frame 0.
            /// </summary>
            internal int PainFrame = -999;
            internal int WipeFrame = -999;
        }
    }
}
