/*
 * Hooks this plugin's Harmony prefixes and postfixes onto game methods and the
 * SpriteRenderer.sprite setter, one target at a time. Apply hands each target to Patch or
 * PatchSetter, which resolve the target and the named patch methods by reflection and then call
 * harmony.Patch. A missing or throwing target is logged and skipped, so the remaining patches
 * still go in. Log surfaces only problem messages as warnings, so successful patches stay silent.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

internal static class PatchLoader
{
    internal static void Apply(Harmony harmony)
    {
        Patch(harmony, typeof(Limb), "Awake", Type.EmptyTypes, typeof(LimbAwakePatch), null, "Postfix");
        Patch(harmony, typeof(FacialExpression), "Start", Type.EmptyTypes, typeof(FacialExpressionStartPatch), null, "Postfix");
        Patch(harmony, typeof(TailScript), "Start", Type.EmptyTypes, typeof(TailScriptStartPatch), null, "Postfix");
        Patch(harmony, typeof(Settings), "ApplyAll", Type.EmptyTypes, typeof(SettingsApplyAllPatch), "Prefix", null);
        // SelectTab is matched by its single int parameter, and BugReportSettingsPatch supplies
        // both a prefix and a postfix.
        Patch(harmony, typeof(SettingsMenu), "SelectTab", new[] { typeof(int) }, typeof(BugReportSettingsPatch), "Prefix", "Postfix");
        Patch(harmony, typeof(WoundView), "Awake", Type.EmptyTypes, typeof(WoundViewAwakePatch), null, "Postfix");
        Patch(harmony, typeof(WoundView), "Start", Type.EmptyTypes, typeof(WoundViewStartPatch), null, "Postfix");
        Patch(harmony, typeof(WoundView), "UpdateView", Type.EmptyTypes, typeof(WoundViewUpdatePatch), null, "Postfix");
        Patch(harmony, typeof(PlayerCamera), "Awake", Type.EmptyTypes, typeof(PlayerCameraAwakePatch), null, "Postfix");
        // Patching the setter sends every SpriteRenderer.sprite assignment through
        // SkinSpritePatch.Prefix.
        PatchSetter(harmony, typeof(SpriteRenderer), "sprite", typeof(SkinSpritePatch), "Prefix");
        Patch(harmony, typeof(Body), "SwitchDir", Type.EmptyTypes, typeof(BodySwitchDirPatch), null, "Postfix");

        // AdaptiveButton is looked up by name in the assembly that holds Limb. Passing false makes
        // GetType return null instead of throwing, so a missing type only skips the main menu
        // guard.
        Type gameType = typeof(Limb).Assembly.GetType("AdaptiveButton", false);
        if (gameType != null)
        {
            Patch(harmony, gameType, "Clicked", Type.EmptyTypes, typeof(MainMenuGuardPatch), "Prefix", null);
        }
        else
        {
            Log("Patch target not found: AdaptiveButton. Main menu guard skipped.");
        }
    }

    /// <summary>
    /// A null prefixName or postfixName leaves that side unpatched. If one named method is missing
    /// but the other exists, only the found one is applied and nothing is logged.
    /// </summary>
    private static void Patch(Harmony harmony, Type type, string name, Type[] parameters, Type patchType, string prefixName, string postfixName)
    {
        MethodInfo target = FindTarget(type, name, parameters);
        if (target == null) { return; }

        MethodInfo prefix = prefixName == null ? null : AccessTools.Method(patchType, prefixName);
        MethodInfo postfix = postfixName == null ? null : AccessTools.Method(patchType, postfixName);
        if (prefix == null && postfix == null)
        {
            Log("No patch method on " + patchType.Name + ". Skipped " + type.Name + "." + name + ".");
            return;
        }

        // Catching here keeps one failing target from aborting the rest of Apply.
        try
        {
            harmony.Patch(target, prefix == null ? null : new HarmonyMethod(prefix), postfix == null ? null : new HarmonyMethod(postfix));
            Log("Patched " + type.Name + "." + name + ".");
        }
        catch (Exception exception)
        {
            Log("Patch failed for " + type.Name + "." + name + ": " + exception.Message);
        }
    }

    private static void PatchSetter(Harmony harmony, Type type, string property, Type patchType, string prefixName)
    {
        MethodInfo target = null;
        try
        {
            // If the lookup throws, target stays null, so both the lookup failure and the
            // not-found message are logged.
            target = AccessTools.PropertySetter(type, property);
        }
        catch (Exception exception)
        {
            Log("Patch lookup failed for " + type.Name + "." + property + ": " + exception.Message);
        }

        if (target == null)
        {
            Log("Patch target not found: " + type.Name + "." + property + " setter. Skipped.");
            return;
        }

        MethodInfo prefix = AccessTools.Method(patchType, prefixName);
        if (prefix == null)
        {
            Log("No patch method on " + patchType.Name + ". Skipped " + type.Name + "." + property + ".");
            return;
        }

        try
        {
            harmony.Patch(target, new HarmonyMethod(prefix));
            Log("Patched " + type.Name + "." + property + " setter.");
        }
        catch (Exception exception)
        {
            Log("Patch failed for " + type.Name + "." + property + " setter: " + exception.Message);
        }
    }

    /// <summary>
    /// Matches by exact parameter types, so Type.EmptyTypes selects the parameterless overload.
    /// Returns null with a single warning whether the lookup threw or found nothing.
    /// </summary>
    private static MethodInfo FindTarget(Type type, string name, Type[] parameters)
    {
        try
        {
            MethodInfo method = AccessTools.Method(type, name, parameters);
            if (method != null) { return method; }
        }
        catch (Exception exception)
        {
            Log("Patch lookup failed for " + type.Name + "." + name + ": " + exception.Message);
            return null;
        }
        Log("Patch target not found: " + type.Name + "." + name + ". Skipped.");
        return null;
    }

    /// <summary>
    /// Drops messages unless they contain "fail", "not found" or "skipped", ignoring case. For
    /// example, "Patched Limb.Awake." is discarded, while "Patch target not found: AdaptiveButton.
    /// Main menu guard skipped." becomes a [Patch] warning.
    /// </summary>
    private static void Log(string message)
    {
        if (SpriteReplacerPlugin.Log == null || string.IsNullOrEmpty(message)) { return; }
        string lower = message.ToLowerInvariant();
        if (lower.Contains("fail") || lower.Contains("not found") || lower.Contains("skipped"))
        {
            SpriteReplacerPlugin.Log.LogWarning("[Patch] " + message);
        }
    }
}
