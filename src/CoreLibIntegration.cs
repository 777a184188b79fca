/*
 * Registers a category in CUCoreLib's mod options so the bug report panel gets a tab of its own,
 * and tolerates the library being absent. TryRegister runs at most once and first checks for a
 * loaded assembly named CUCoreLib. Only then does it call RegisterCategory, which holds all direct
 * CUCoreLib references and is marked NoInlining. Registration adds a placeholder integer option
 * and records the category index it was given. It then removes that option from the registry and
 * from the game's settings list.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

internal static class CoreLibIntegration
{
    private const string CategoryName = "Skin Replacer";
    private const string AnchorOptionId = "spritereplacer.tab";
    private static bool _tried;
    /// <summary>
    /// Stays -1 until registration succeeds; BugReportSettings treats a negative value as no
    /// category.
    /// </summary>
    private static int _categoryIndex = -1;

    internal static int BugReportCategoryIndex { get { return _categoryIndex; } }

    internal static void TryRegister()
    {
        if (_tried)
        {
            return;
        }
        // The flag is set before any check, so a skipped or failed attempt is never retried.
        _tried = true;
        if (!IsAvailable())
        {
            if (SpriteReplacerPlugin.Log != null)
            {
                SpriteReplacerPlugin.Log.LogInfo("CUCoreLib not found. The bug report tab is disabled.");
            }
            return;
        }
        try
        {
            RegisterCategory();
        }
        catch (Exception ex)
        {
            if (SpriteReplacerPlugin.Log != null)
            {
                SpriteReplacerPlugin.Log.LogWarning("Could not register the Skin Replacer settings tab: " + ex);
            }
        }
    }

    private static bool IsAvailable()
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (String.Equals(assembly.GetName().Name, "CUCoreLib", StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void RegisterCategory()
    {
        CUCoreLib.Data.ModOptionDefinition anchor = CUCoreLib.Data.ModOptionDefinition.Int(
            AnchorOptionId,
            CategoryName,
            "Bug reports and links for the sprite replacer.",
            CategoryName,
            0,
            0,
            0,
            null);
        if (!CUCoreLib.Registries.ModOptionsRegistry.Register(anchor))
        {
            if (SpriteReplacerPlugin.Log != null)
            {
                SpriteReplacerPlugin.Log.LogWarning("CUCoreLib rejected the Skin Replacer category.");
            }
            return;
        }
        // The category is read from the anchor only after Register accepted it and is stored as a
        // plain int index.
        _categoryIndex = (int)anchor.Category;
        RemoveAnchor();
        if (SpriteReplacerPlugin.Log != null)
        {
            SpriteReplacerPlugin.Log.LogInfo("Skin Replacer bug report tab registered at category " + _categoryIndex + ".");
        }
    }

    private static void RemoveAnchor()
    {
        List<CUCoreLib.Data.ModOptionDefinition> definitions = GetRegisteredOptions();
        if (definitions != null)
        {
            definitions.RemoveAll(option => option != null && option.Id == AnchorOptionId);
        }
        if (Settings.settings != null)
        {
            Settings.settings.RemoveAll(setting => setting != null && setting.name == AnchorOptionId);
        }
    }

    private static List<CUCoreLib.Data.ModOptionDefinition> GetRegisteredOptions()
    {
        // The option list is a non-public static field reached by reflection; if the field is not
        // found, null is returned and that removal is skipped.
        FieldInfo field = typeof(CUCoreLib.Registries.ModOptionsRegistry).GetField(
            "RegisteredOptions",
            BindingFlags.NonPublic | BindingFlags.Static);
        return field == null ? null : field.GetValue(null) as List<CUCoreLib.Data.ModOptionDefinition>;
    }

    internal static void StoreActiveSlot(string slot)
    {
    }

    internal static void StoreBackupCount(int count)
    {
    }
}
