using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using CasualtiesTogetherUtils;
using HarmonyLib;
using UnityEngine;

namespace Together;

/// <summary>
/// Rewrites shared by the effect patches: screen shakes and coroutines started by the game's effects
/// are made to respect whose body the effect is about.
/// </summary>
public static class TranspilerHelpers
{
    private static readonly MethodInfo ShakeMethod = AccessTools.Method(typeof(Shaker), nameof(Shaker.Shake), new[] { typeof(float) });
    private static readonly MethodInfo ShakeForMethod = AccessTools.Method(typeof(TranspilerHelpers), nameof(ShakeFor));
    private static readonly MethodInfo StartCoroutineMethod = AccessTools.Method(typeof(MonoBehaviour), nameof(MonoBehaviour.StartCoroutine), new[] { typeof(IEnumerator) });
    private static readonly MethodInfo StartCoroutineForMethod = AccessTools.Method(typeof(TranspilerHelpers), nameof(StartCoroutineFor));

    /// <summary>Per patched method: the coroutines a client still starts.</summary>
    private static readonly Dictionary<string, HashSet<string>> AllowedCoroutines = new();
    /// <summary>Per patched method: told the name of each coroutine a client does not start.</summary>
    private static readonly Dictionary<string, Action<string>> BlockedCallbacks = new();

    /// <summary>
    /// Every <c>Shaker.Shake(amount)</c> in an instance method becomes a shake that only happens when
    /// the body the effect is about (see <see cref="BodyGetterOverrider.GetBodyStatic"/>) is this
    /// peer's own body. Static methods are left as they are.
    /// </summary>
    public static IEnumerable<CodeInstruction> PatchShakers(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase __originalMethod)
    {
        List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
        if (__originalMethod == null || __originalMethod.IsStatic)
        {
            return codes;
        }
        for (int i = 0; i < codes.Count; i++)
        {
            CodeInstruction code = codes[i];
            if ((code.opcode == OpCodes.Callvirt || code.opcode == OpCodes.Call) && Equals(code.operand, ShakeMethod))
            {
                // Stack: shaker, amount -> shaker, amount, this -> ShakeFor(shaker, amount, this).
                codes.Insert(i, new CodeInstruction(OpCodes.Ldarg_0));
                i++;
                codes[i].opcode = OpCodes.Call;
                codes[i].operand = ShakeForMethod;
            }
        }
        return codes;
    }

    /// <summary>
    /// Every <c>StartCoroutine(routine)</c> becomes one that the host (and offline play) starts as
    /// before, while a client starts only the coroutines named in <paramref name="injectedCoroutines"/>;
    /// <paramref name="emitBlocked"/>, when given, is told the name of each one left out.
    /// </summary>
    public static IEnumerable<CodeInstruction> PatchCoroutines(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod,
        Action<string> emitBlocked, ICollection<string> injectedCoroutines)
    {
        List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
        string key = __originalMethod != null ? __originalMethod.DeclaringType?.FullName + "." + __originalMethod.Name : "";
        AllowedCoroutines[key] = new HashSet<string>(injectedCoroutines ?? Array.Empty<string>());
        if (emitBlocked != null)
        {
            BlockedCallbacks[key] = emitBlocked;
        }
        for (int i = 0; i < codes.Count; i++)
        {
            CodeInstruction code = codes[i];
            if ((code.opcode == OpCodes.Callvirt || code.opcode == OpCodes.Call) && Equals(code.operand, StartCoroutineMethod))
            {
                // Stack: owner, routine -> owner, routine, key -> StartCoroutineFor(owner, routine, key).
                codes.Insert(i, new CodeInstruction(OpCodes.Ldstr, key));
                i++;
                codes[i].opcode = OpCodes.Call;
                codes[i].operand = StartCoroutineForMethod;
            }
        }
        return codes;
    }

    public static void ShakeFor(Shaker shaker, float amount, object source)
    {
        if (shaker == null)
        {
            return;
        }
        if (!Net.IsRunning)
        {
            shaker.Shake(amount);
            return;
        }
        Body body = null;
        try
        {
            body = BodyGetterOverrider.GetBodyStatic(source);
        }
        catch (Exception)
        {
            // No body resolves for this source: nobody's screen shakes.
        }
        if (body != null && Util.IsBodyLocal(body))
        {
            shaker.Shake(amount);
        }
    }

    public static Coroutine StartCoroutineFor(MonoBehaviour owner, IEnumerator routine, string key)
    {
        if (owner == null || routine == null)
        {
            return null;
        }
        if (!Net.IsRunning || Net.IsServer)
        {
            return owner.StartCoroutine(routine);
        }
        string name = routine.GetType().Name;
        if (AllowedCoroutines.TryGetValue(key, out HashSet<string> allowed))
        {
            foreach (string a in allowed)
            {
                if (name.Contains(a))
                {
                    return owner.StartCoroutine(routine);
                }
            }
        }
        if (BlockedCallbacks.TryGetValue(key, out Action<string> blocked))
        {
            blocked(name);
        }
        return null;
    }
}
