using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using CasualtiesTogether;
using CasualtiesTogetherUtils;
using HarmonyLib;
using LiteNetLib.Utils;
using TMPro;
using Unity.VisualScripting;
using UnityEngine;

namespace Together;

/// <summary>
/// While a session runs, the merc ending is replaced by the multiplayer flow. Returning false skips
/// the game's method, so __result has to be set first.
/// </summary>
[HarmonyPatch(typeof(WorldGeneration), "MercEnding")]
internal static class WorldGeneration_MercEnding_MultiplayerPatch
{
    private static bool Prefix(WorldGeneration __instance, ref IEnumerator __result)
    {
        if (!Net.IsRunning)
            return true;
        __result = ConcurrentEndings.MpMercEnding(__instance);
        return false;
    }
}

/// <summary>
/// In MP the surface breach cutscene is replaced by the multiplayer flow,
/// which then requests the lab.
/// </summary>
[HarmonyPatch(typeof(WorldGeneration), "SurfaceBreachCutscene")]
internal static class WorldGeneration_SurfaceBreachCutscene_MultiplayerPatch
{
    private static bool Prefix(WorldGeneration __instance, ref IEnumerator __result)
    {
        if (!Net.IsRunning)
            return true;
        __result = ConcurrentEndings.MpSurfaceBreachThenRequestLab(__instance);
        return false;
    }
}

/// <summary>
/// Shooting the scientist in the end lab. Only an unchipped shooter may
/// trigger it, and once she is dead nothing triggers it again.
///
/// The host applies the shot and broadcasts it to the clients; a client asks
/// the host, which checks the sender and relays it.
/// </summary>
[HarmonyPatch(typeof(EndLabScript), "BeginEscapeSequence")]
internal static class EndLabScript_BeginEscapeSequence_MultiplayerPatch
{
    /// <summary>
    /// True when the last active shooter is an unchipped player, or an
    /// unchipped body when no player is attached to it.
    /// </summary>
    private static bool UnchippedGunman()
    {
        // The turret shoot patch records this shooter. If nothing is recorded, the shot never
        // counts.
        NetBody shooter = TurretScript_Shoot_MultiplayerPatch.LastActiveShooter;
        if (shooter == null) return false;
        // A player's chip state takes precedence over the body's own unchipped flag.
        if (shooter.plr != null) return shooter.plr.IsUnchipped();
        return shooter.unchipped;
    }

    private static bool Prefix(EndLabScript __instance)
    {
        if (!Net.IsRunning)
            return true;
        // A nested call made while a shot is being applied is swallowed. Without this check it
        // would be sent or applied a second time.
        if (ConcurrentEndings.ApplyingScientistShot)
            return false;
        // Once the escape is running or she is dead, repeat shots do nothing.
        if (__instance.doingEscape || ConcurrentEndings.ScientistDead)
            return false;
        // A chipped shooter, or no shooter at all, never starts the sequence, on the host or on a
        // client.
        if (!UnchippedGunman())
            return false;

        if (Net.IsServer)
        {
            // The broadcast skips the host, so the host applies the shot itself under the re-entry
            // flag.
            BroadcastScientistShot();
            ConcurrentEndings.ApplyingScientistShot = true;
            try { ConcurrentEndings.OnScientistShotLocal(); }
            finally { ConcurrentEndings.ApplyingScientistShot = false; }
        }
        else
        {
            // Clients ask the host, which validates and relays the shot.
            var w = Net.CreateWriter(NetmsgId.SERVER_ScientistShot);
            w.Put(true);
            Net.Client_Send(LiteNetLib.DeliveryMethod.ReliableOrdered, w);
        }
        // In multiplayer, every path skips the game's method.
        return false;
    }

    private static void BroadcastScientistShot()
    {
        var w = Net.CreateWriter(NetmsgId.CLIENT_ScientistShot);
        w.Put(true);
        // This goes to every client but the host, since the host has already applied the shot
        // locally.
        Net.Server_SendToClientsVeryReliable(w, ServerMain.AllClientIdsExceptHost);
    }

    [ServerReceiver(NetmsgId.SERVER_ScientistShot)]
    private static void Server_ScientistShot(knetid clientId, NetDataReader reader)
    {
        // The host checks before relaying. The shot is ignored once she is dead, and it only
        // counts when the sender maps to a known unchipped player.
        if (ConcurrentEndings.ScientistDead)
            return;
        if (!ScavPlayer.TryGetPlayerFromClientId(clientId, out var plr) || plr == null || !plr.IsUnchipped())
            return;

        BroadcastScientistShot();
        ConcurrentEndings.ApplyingScientistShot = true;
        try { ConcurrentEndings.OnScientistShotLocal(); }
        finally { ConcurrentEndings.ApplyingScientistShot = false; }
    }

    [ClientReceiver(NetmsgId.CLIENT_ScientistShot, true)]
    private static void Client_ScientistShot(knetid _, NetDataReader reader)
    {
        // Clients apply the shot without checking it again, because only the host relays it.
        ConcurrentEndings.ApplyingScientistShot = true;
        try { ConcurrentEndings.OnScientistShotLocal(); }
        finally { ConcurrentEndings.ApplyingScientistShot = false; }
    }
}

/// <summary>
/// From depth 10 on, the patcher no longer relays the cutscene state.
/// </summary>
[HarmonyPatch(typeof(FullgameMultiplayerPatcher), "Update")]
internal static class FullgameMultiplayerPatcher_Cutscene_SkipFinaleBroadcast_MultiplayerPatch
{
    private static bool Prefix()
    {
        if (!Net.IsRunning || WorldGeneration.world == null)
            return true;
        // From depth 10 on, the patcher's whole Update is skipped. Its armed cutscene state is
        // then no longer tracked either.
        if (WorldGeneration.world.biomeDepth >= 10)
            return false;
        return true;
    }
}

/// <summary>
/// On a won game, announce the ending credit and report the ending.
/// </summary>
[HarmonyPatch(typeof(WorldGeneration), "SetGameWon")]
internal static class WorldGeneration_SetGameWon_MultiplayerPatch
{
    private static void Postfix()
    {
        if (!Net.IsRunning)
            return;
        ConcurrentEndings.AnnounceEndingCredit();
        ConcurrentEndings.ReportEnding("recv");
    }
}

/// <summary>
/// Type 0 (death screen hand-off) is emptied while the death screen is
/// suppressed. Other finales are wrapped so the ending is reported, and the
/// lobby return checked, once the ending card has finished.
/// </summary>
[HarmonyPatch(typeof(PlayerCamera), "EndSequence")]
internal static class PlayerCamera_EndSequence_MultiplayerPatch
{
    private static void Postfix(int type, ref IEnumerator __result)
    {
        // A null enumerator is left alone, because there is nothing to wrap.
        if (!Net.IsRunning || __result == null)
        {
            return;
        }

        // A type 0 finale is emptied only while suppression is set. Otherwise the game's hand-off
        // runs unwrapped, and no ending is reported for it.
        if (type == 0)
        {
            if (ConcurrentEndings.SuppressDeathScreen)
            {
                __result = ConcurrentEndings.EmptyFinale();
            }

            return;
        }

        // AllowChippedReceipt is a one-shot pass. The first type 1 finale that sees it uses it up,
        // so later chipped finales fall under the latch again.
        bool chippedFinale = type == 1 && ConcurrentEndings.AllowChippedReceipt;
        if (chippedFinale)
            ConcurrentEndings.AllowChippedReceipt = false;

        // Once the finale is latched, a chipped player gets an empty finale for every type except
        // the one allowed receipt. Unchipped players keep theirs.
        if (ConcurrentEndings.FinaleLatched && !ConcurrentEndings.IsLocalUnchipped() && !chippedFinale)
        {
            __result = ConcurrentEndings.EmptyFinale();
            return;
        }

        IEnumerator inner = __result;
        __result = AfterEndingReceipt(inner, type);
    }

    private static IEnumerator AfterEndingReceipt(IEnumerator inner, int type)
    {
        // The flag is set when the wrapper starts running, and it is never cleared here.
        ConcurrentEndings.EndingCardVisible = true;
        // The wrapper drives the original to completion and yields each of its values, so Unity
        // waits exactly as it would for the original.
        while (inner.MoveNext())
            yield return inner.Current;

        Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (body != null)
        {
            // These are released after the card in case it left them set.
            body.forceNoMovement = false;
            body.forceWalk = false;
        }

        SharedMain.IsInCutscene = false;

        // A chipped player still alive after the scientist died is latched
        // into the dead finale, self-destructs and then spectates.
        if (type == 1 && ConcurrentEndings.ScientistDead
            && !ConcurrentEndings.IsLocalUnchipped()
            && body != null && body.alive)
        {
            ConcurrentEndings.LatchDeadFinale();

            if (PlayerCamera.main != null)
                PlayerCamera.main.StartSelfDestruct();

            // A realtime wait still passes even if the time scale is zero.
            yield return new WaitForSecondsRealtime(5f);
            ConcurrentEndings.EnterFinaleSpectator();
        }

        // Type 2 reports "escape". Type 1 and any other nonzero type report "done".
        if (type == 2)
            ConcurrentEndings.ReportEnding("escape");
        else
            ConcurrentEndings.ReportEnding("done");

        // This runs after every wrapped finale, including the self-destruct path once its wait is
        // over.
        ConcurrentEndings.TryReturnLobbyIfReady();
    }
}

/// <summary>
/// Shared replacement for the biopod endings in MP.
/// </summary>
internal static class ChippedBiopodEnding_Once_MultiplayerPatch
{
    public static bool Replace(ref IEnumerator __result, string loreKey)
    {
        if (!Net.IsRunning)
            return true;

        // Unchipped players keep the game's biopod ending unless a finale is latched. A latch
        // empties it for everyone.
        if (ConcurrentEndings.IsLocalUnchipped() && !ConcurrentEndings.FinaleLatched)
            return true;
        if (ConcurrentEndings.FinaleLatched)
        {
            __result = ConcurrentEndings.EmptyFinale();
            return false;
        }

        // The alternate biopod lines wait until the scientist is dead.
        if (loreKey != "biopodnote" && !ConcurrentEndings.ScientistDead)
        {
            __result = ConcurrentEndings.IgnoreEarlyBrainBiopod();
            return false;
        }

        __result = ConcurrentEndings.ChippedBiopodDialogue(loreKey);
        return false;
    }
}

/// <summary>
/// The three biopod entry points share one replacement and differ only in their lore key.
/// </summary>
[HarmonyPatch(typeof(WorldGeneration), "BiopodEnding")]
internal static class WorldGeneration_BiopodEnding_Once_MultiplayerPatch
{
    private static bool Prefix(ref IEnumerator __result)
        => ChippedBiopodEnding_Once_MultiplayerPatch.Replace(ref __result, "biopodnote");
}

[HarmonyPatch(typeof(WorldGeneration), "BiopodEndingAlt")]
internal static class WorldGeneration_BiopodEndingAlt_Once_MultiplayerPatch
{
    private static bool Prefix(ref IEnumerator __result)
        => ChippedBiopodEnding_Once_MultiplayerPatch.Replace(ref __result, "biopodnotealt");
}

[HarmonyPatch(typeof(WorldGeneration), "BiopodEndingAlt2")]
internal static class WorldGeneration_BiopodEndingAlt2_Once_MultiplayerPatch
{
    private static bool Prefix(ref IEnumerator __result)
        => ChippedBiopodEnding_Once_MultiplayerPatch.Replace(ref __result, "biopodnotealt2");
}

/// <summary>
/// The death screen is skipped while a finale suppresses it.
/// </summary>
[HarmonyPatch(typeof(PlayerCamera), "HandleDeathScreen")]
internal static class PlayerCamera_HandleDeathScreen_SkipFinale_MultiplayerPatch
{
    private static bool Prefix()
    {
        // Returning false skips the death screen. Outside multiplayer it always runs.
        return !Net.IsRunning || !ConcurrentEndings.SuppressDeathScreen;
    }
}

[HarmonyPatch(typeof(UIInGame), "StopSpectatorMode")]
internal static class UIInGame_StopSpectatorMode_KeepFinale_MultiplayerPatch
{
    private static void Postfix()
    {
        // While KeepSpectating is set, any stop restarts spectating. Leaving the world clears the
        // flag, so a later world does not drop straight into spectator mode.
        if (!ConcurrentEndings.KeepSpectating || !Net.IsRunning)
            return;
        if (!Util.IsInWorld())
        {
            ConcurrentEndings.KeepSpectating = false;
            return;
        }

        if (!UIInGame.SpectatorModeActive)
            UIInGame.StartSpectatorMode();
    }
}

/// <summary>
/// The host grants the ending credit locally and relays it to every other
/// client; a client receiving it grants it locally.
/// </summary>
[HarmonyPatch]
internal static class EndingCredit_MultiplayerPatch
{
    [ServerReceiver(NetmsgId.SERVER_EndingCredit)]
    private static void Server_EndingCredit(knetid clientId, NetDataReader reader)
    {
        ConcurrentEndings.GrantWoncharForLocalCharacter();

        // The credit is relayed to every client except the host, which granted it just above, and
        // the sender. For example, with clients 2, 3 and 4 and sender 3, it goes to 2 and 4.
        var green = new List<knetid>();
        foreach (var id in ServerMain.AllClientIdsExceptHost)
        {
            // Clients are matched on the id field.
            if (id.id != clientId.id)
                green.Add(id);
        }

        ConcurrentEndings.SendEndingCredit(green);
    }

    [ClientReceiver(NetmsgId.CLIENT_EndingCredit, true)]
    private static void Client_EndingCredit(knetid _, NetDataReader reader)
    {
        ConcurrentEndings.GrantWoncharForLocalCharacter();
    }
}

/// <summary>
/// The host's own return to the menu waits while a player's ending still plays; TryReturnLobbyIfReady
/// takes everyone back once all have finished.
/// </summary>
[HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.ToMainMenu))]
internal static class PlayerCamera_ToMainMenu_WaitForEndings_MultiplayerPatch
{
    private static bool Prefix()
    {
        if (!ConcurrentEndings.BlockHostReturn())
            return true;
        Multiplayer.DoMultiplayerStatusMessageLog("ConcurrentEndings: waiting for every player to finish their ending");
        return false;
    }
}
