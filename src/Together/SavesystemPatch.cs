using System.IO;
using HarmonyLib;

namespace Together;

/// <summary>Where a multiplayer run is saved: one folder per host, with the run's save and each player's save.</summary>
[HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.GetSavePath))]
public static class SavesystemPatch
{
    /// <summary>Set while the save must stay as it is (nothing reads or replaces it).</summary>
    public static bool PreserveSave;
    /// <summary>Set when the run about to load is the multiplayer save.</summary>
    public static bool PendingLoadMpSave;

    public static string mpsavefolder => Path.Combine(Application.persistentDataPath, "multiplayer");

    /// <summary>Removes the multiplayer save (a new run begins).</summary>
    public static void DeleteMPSave()
    {
        if (PreserveSave) return;
        string run = Path.Combine(mpsavefolder, "save.sv");
        if (File.Exists(run)) File.Delete(run);
    }

    /// <summary>While set, the save goes to (and comes from) this folder instead: a player's own checkpoint folder.</summary>
    public static string savedatapathreplacement;

    /// <summary>While online the run is saved in the multiplayer folder (or the replacement folder).</summary>
    static void Postfix(ref string __result)
    {
        if (savedatapathreplacement != null) __result = Path.Combine(savedatapathreplacement, "save.sv");
        else if (Net.IsRunning) __result = Path.Combine(mpsavefolder, "save.sv");
    }
}
