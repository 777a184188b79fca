/*
 * Adjusts rendering during multiplayer: while a session runs, the heater's render callback is
 * skipped, and after each ambient light update the intensity is replaced by the server world
 * state's value, or, with no such state, by one taken from the run settings.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace Together;

[HarmonyPatch(typeof(Heater), "OnWillRenderObject")]
public static class Heater_OnWillRenderObject_MultiplayerPatch
{
    public static bool Prefix(Heater __instance)
    {
        if (Net.IsRunning)
            return false;

        return true;
    }
}

[HarmonyPatch(typeof(WorldGeneration), "UpdateAmbientLight")]
public static class WorldGeneration_UpdateAmbientLight_MultiplayerPatch
{
    public static float GetRunSettingsAmbientLightIntensity()
    {
        var intensity = 0f;
        var v = WorldMP.runSettings.GetValueOrDefault("ambientlight", 1);
        if (v is int i)
        {
            // Setting 1 gives 0.12 and 2 gives 0.4; any other number, or a value that is not an
            // int, leaves 0.
            switch (i)
            {
                case 1:
                    intensity = 0.12f;
                    break;
                case 2:
                    intensity = 0.4f;
                    break;
            }
        }

        return intensity;
    }

    private static void Postfix(WorldGeneration __instance)
    {
        var ambientLightIntensity = 0f;

        var swss = ClientMain.ServerWorldState;
        if (swss != null)
            ambientLightIntensity = swss.ambientLightIntensity.Value;
        else
            ambientLightIntensity = GetRunSettingsAmbientLightIntensity();

        // Full bright, or both eyes gone while visuals are not forced to default, raises the light
        // to 0.7.
        if (ConsoleScript.instance.fullBright ||
            (!PlayerCamera_HandleScreenShaders_MultiplayerPatch.ShouldOverrideVisualsToDefault() && __instance.body.bothEyesGone))
        {
            ambientLightIntensity = 0.7f;
        }

        __instance.ambientLight.intensity = ambientLightIntensity;
    }
}
