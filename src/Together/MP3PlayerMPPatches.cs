/*
 * Empties the shared MP3 menu clip and dropdown lists, tolerating null, then sets both fields to
 * null.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Together;

internal class MP3PlayerMPPatches : CasualtiesTogetherSingleton
{
    private void LanrorexSingletonEvent_OnSceneChange()
    {
        MP3Menu.clips?.Clear();
        MP3Menu.dropdownList?.Clear();

        MP3Menu.clips = null;
        MP3Menu.dropdownList = null;
    }
}
