/*
 * Harmony prefix that takes over SettingsMenu.ResetToDefault when the open settings category is
 * the multiplayer tab. It saves each setting's declared default value for every settings tab, runs
 * each tab's on_reset hook, and refreshes the multiplayer tab; any other category runs the
 * original method.
 */
using HarmonyLib;
using Unity.VisualScripting;

namespace Together;

[HarmonyPatch(typeof(SettingsMenu), "ResetToDefault")]
internal static class SettingsMenu_ResetToDefault_MultiplayerPatch
{
    private static bool Prefix(SettingsMenu __instance)
    {
        // The opened category is cast to int so it can be compared with the multiplayer tab index.
        if ((int)CasualtiesTogetherUtils.Util.GetSettingsPanelOpenedCategory() == SettingsMenu_Start_MultiplayerPatch.multiplayerSettingsMenuTabIndex)
        {
            foreach (UIMainMenu.SettingsTab settingsTab in UIMainMenu.SettingsTab.tabs)
            {
                if (settingsTab?.settings_origin != null)
                {
                    var settings = UIMainMenu.GetSettingsFromStaticClass(settingsTab.settings_origin);
                    foreach (var setting in settings)
                    {
                        var attrx = setting.GetAttribute<SettingDeclarerThingyBaseAttribute>(true);
                        attrx.Save(setting, attrx.default_value);
                    }
                }

                if (settingsTab.on_reset != null)
                {
                    settingsTab.on_reset();
                }

                SettingsMenu_Start_MultiplayerPatch.OnMultiplayerTabClick();
            }

            // Returning false skips the original ResetToDefault; returning true below lets it run.
            return false;
        }

        return true;
    }
}
