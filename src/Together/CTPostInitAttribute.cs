using System;
using System.Reflection;

namespace Together;

/// <summary>Marks a static method with no arguments that runs once, after the mod started (Multiplayer.Init).</summary>
[AttributeUsage(AttributeTargets.Method)]
public class CTPostInitAttribute : Attribute
{
    /// <summary>Runs every [CTPostInit] method of the assembly; a failing one is logged and the rest still run.</summary>
    internal static void RunAll(Assembly assembly)
    {
        foreach (Type t in HarmonyLib.AccessTools.GetTypesFromAssembly(assembly))
        {
            foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (m.GetCustomAttribute<CTPostInitAttribute>() == null) continue;
                try { m.Invoke(null, null); }
                catch (Exception e) { log.error($"CTPostInit {t.FullName}.{m.Name}: {e.InnerException ?? e}"); }
            }
        }
    }
}
