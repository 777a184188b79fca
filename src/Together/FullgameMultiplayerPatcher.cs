/*
 * Watches the world's cutscene flag each frame while a networked game is in a world. On the host,
 * every change is sent to all other clients, which copy it into their own world and into
 * SharedMain.IsInCutscene. The first in-world frame only records the flag, so a value already set
 * on entry is sent only once it changes again. Outside a demo build, Start also sets the default
 * mine explosion's dismember chance. A separate patch routes character selection through
 * CharacterSelectWait.
 */
using BepInEx;
using BepInEx.Configuration;
using CasualtiesTogether;
using CasualtiesTogetherUtils;
using HarmonyLib;
using Unity.VisualScripting;
using LiteNetLib;
using LiteNetLib.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace Together;

public class FullgameMultiplayerPatcher : CasualtiesTogetherSingleton
{
    public FullgameMultiplayerPatcher()
    {
    }

    private bool _lastCutsceneActive;
    /// <summary>
    /// Stays false until the first in-world frame records the flag, and is reset whenever the
    /// session or world is left, so re-entering never compares against a stale value.
    /// </summary>
    private bool _cutsceneArmed;

    private void Start()
    {
        if (Util.GameIsDemo())
        {
            return;
        }

        HarmonyLib.Traverse.Create(Constants.DefaultMineExplosionParams).Field("dismemberChance").SetValue(0.15f);
    }

    /// <summary>
    /// A Harmony prefix in EndingPatches skips this method from depth 10 on, so no cutscene changes
    /// are relayed in the finale.
    /// </summary>
    private void Update()
    {
        if (!Net.IsRunning || !Util.IsInWorld() || WorldGeneration.world == null)
        {
            _cutsceneArmed = false;
            return;
        }

        bool cut = WorldGeneration.world.cutsceneActive;
        if (!_cutsceneArmed)
        {
            _lastCutsceneActive = cut;
            _cutsceneArmed = true;
            return;
        }

        // For example, false then true sends true once, and the following frames that still read
        // true send nothing.
        if (cut == _lastCutsceneActive)
            return;
        _lastCutsceneActive = cut;

        // Clients keep tracking the last value so their state stays current, but only the host
        // sends.
        if (!Net.IsServer)
            return;

        var w = Net.CreateWriter(NetmsgId.CLIENT_CutsceneActive);
        w.Put(cut);
        Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, w, ServerMain.AllClientIdsExceptHost);
    }

    [ClientReceiver((byte)NetmsgId.CLIENT_CutsceneActive, true)]
    private static void Client_CutsceneActive(knetid _, NetDataReader reader)
    {
        reader.Get(out bool on);
        if (!Util.IsInWorld() || WorldGeneration.world == null)
            return;
        WorldGeneration.world.cutsceneActive = on;
        SharedMain.IsInCutscene = on;
    }
}

/// <summary>
/// In MP a locked species blocks picking another character; otherwise the
/// browsed character is passed on to the character select wait.
/// </summary>
[HarmonyPatch(typeof(PreRunScript), nameof(PreRunScript.SelectCharacter))]
internal static class PreRunScript_SelectCharacter_MultiplayerPatch
{
    private static bool Prefix()
    {
        if (!Net.IsRunning)
            return true;

        if (CharacterSelectWait.SpeciesLocked)
        {
            CharacterSelectWait.EnforceLockedSpecies();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Harmony runs this postfix even when the prefix skipped the original, so the browsed
    /// character is still reported after a locked species was enforced.
    /// </summary>
    private static void Postfix(PreRunScript __instance)
    {
        if (!Net.IsRunning)
            return;

        CharacterSelectWait.OnLocalCharacterBrowsed(PreRunScript.characterSelected);
    }
}
