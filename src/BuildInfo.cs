/*
 * Determines whether the running game is the full build or the demo by probing CUCoreLib types
 * through reflection, then logs the result through the given BepInEx logger. Log fills the two
 * static properties for other code to read; until Log runs with a non-null logger, Known stays
 * false.
 */
using BepInEx.Logging;
using System;
using System.Reflection;

// Detects the game build through reflection, without a hard dependency on the CUCoreLib assembly.
internal static class BuildInfo
{
    internal static bool IsFullGame { get; private set; }
    internal static bool Known { get; private set; }

    internal static void Log(ManualLogSource log)
    {
        // A null logger skips detection entirely, so Known and IsFullGame keep whatever values
        // they already had.
        if (log == null)
        {
            return;
        }
        try
        {
            Type helper = FindType("CUCoreLib.Helpers.GameBuildInfo");
            PropertyInfo full = helper == null ? null :
                helper.GetProperty("IsFullGame", BindingFlags.Public | BindingFlags.Static);
            if (full != null && full.PropertyType == typeof(bool))
            {
                IsFullGame = (bool)full.GetValue(null);
                Known = true;
            }
            // The IsDemo method is tried only when the property route gave no answer, and its
            // result is negated because it reports the demo case.
            if (!Known)
            {
                Type utils = FindType("CUCoreLib.Helpers.CUCoreUtils");
                MethodInfo demo = utils == null ? null :
                    utils.GetMethod("IsDemo", BindingFlags.Public | BindingFlags.Static);
                if (demo != null)
                {
                    IsFullGame = !(bool)demo.Invoke(null, null);
                    Known = true;
                }
            }
        }
        catch (Exception ex)
        {
            // Reflection or cast failures are logged only at debug level; the summary below still
            // prints and reads "unknown" if neither route succeeded.
            log.LogDebug("Build detection failed: " + ex.Message);
        }
        string build = Known ? (IsFullGame ? "full game" : "demo") : "unknown";
        log.LogInfo("Game build: " + build + ".");
    }

    private static Type FindType(string name)
    {
        // Returns the type from the first loaded assembly that defines the full name; passing
        // false makes GetType return null instead of throwing.
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type type = assembly.GetType(name, false);
            if (type != null)
            {
                return type;
            }
        }
        return null;
    }
}
