/*
 * Spreads the achievement lock across a multiplayer session and ties unlocks, level-ups and
 * several body effects to the peer that owns the body. The host sets
 * SteamManager.disableAchievements and sends it to clients in one of two ways. It can send a
 * dedicated message, or put the flag first in the announcement payload. That payload also carries
 * world extras and a species roster, which the reader must take back in the same order. Several
 * patches fall back to the game's own behaviour when Net.IsRunning is false, but the skill clamps
 * and the jump prefix also run in single-player.
 */
using System;
using System.Collections.Generic;
using CasualtiesTogetherUtils;
using HarmonyLib;
using UnityEngine;
using LiteNetLib;
using LiteNetLib.Utils;


namespace Together;

public static class AchievementBreakSync
{
    public const string SaveHeaderKey = "CHEATED";

    private const string AlertMsg =
        "<color=#ff006a>WARNING: This multiplayer save used a cheat command. Achievements are disabled until you restart the game.</color>";

    /// <summary>
    /// Disables achievements on this peer only once: the early return means a later call shows no
    /// alert, even with showAlert true. The console and camera alerts are each skipped when their
    /// singleton is missing.
    /// </summary>
    public static void ApplyLocal(bool showAlert)
    {
        if (SteamManager.disableAchievements) return;
        SteamManager.disableAchievements = true;
        if (!showAlert) return;
        if (ConsoleScript.instance != null)
            ConsoleScript.instance.LogToConsole(AlertMsg);
        if (PlayerCamera.main != null)
            PlayerCamera.main.DoAlert("Achievements disabled (multiplayer cheat/save).", true);
    }

    /// <summary>
    /// Runs only on the host while networking is running. It sets the host's own flag directly,
    /// with no alert, then sends showAlert to the listed clients. When only is null it sends to
    /// every client except the host.
    /// </summary>
    public static void Server_Broadcast(bool showAlert, List<knetid> only = null)
    {
        if (!Net.IsServer || !Net.IsRunning) return;
        SteamManager.disableAchievements = true;
        var w = Net.CreateWriter(NetmsgId.CLIENT_AchievementsDisabled);
        w.Put(showAlert);
        if (only != null) Net.Server_SendToClientsVeryReliable(w, only);
        else Net.Server_SendToClientsVeryReliable(w, ServerMain.AllClientIdsExceptHost);
    }

    /// <summary>
    /// The field order here is the contract with ReadAnnouncementFlag: the achievement flag, then
    /// world extras, then the species roster. An exception from the roster writer is logged rather
    /// than aborting the announcement.
    /// </summary>
    public static void WriteAnnouncementFlag(NetDataWriter writer)
    {
        writer.Put(SteamManager.disableAchievements);
        FullgameWorldCompat.WriteWorldExtras(writer);
        try
        {
            CharacterSelectWait.WriteSpeciesRoster(writer);
        }
        catch (Exception ex)
        {
            log.error("species roster skipped: " + ex);
        }
    }

    /// <summary>
    /// An announcement with no bytes left changes nothing. Otherwise a true flag locks achievements
    /// with the alert shown, and then the extra sections are read in the writer's order.
    /// </summary>
    public static void ReadAnnouncementFlag(NetDataReader reader)
    {
        if (reader.EndOfData) return;
        var flag = reader.GetBool();
        if (flag) ApplyLocal(true);
        FullgameWorldCompat.ReadWorldExtras(reader);
        CharacterSelectWait.ReadSpeciesRoster(reader);
    }

    [ClientReceiver((int)NetmsgId.CLIENT_AchievementsDisabled, true)]
    private static void Client_AchievementsDisabled(knetid _, NetDataReader reader)
    {
        // The alert is shown by default when the message carries no bool.
        var showAlert = true;
        if (!reader.EndOfData) showAlert = reader.GetBool();
        ApplyLocal(showAlert);
    }
}

// only the peer that owns the acting body may unlock achievements
[HarmonyPatch(typeof(SteamManager), nameof(SteamManager.TryUnlockAchievement))]
internal static class SteamManager_TryUnlockAchievement_LocalOnly_MultiplayerPatch
{
    /// <summary>
    /// Returning false skips SteamManager's unlock. Forced unlocks and offline play pass straight
    /// through; otherwise a local acting body is allowed and a remote one is blocked. With no
    /// resolvable actor, the unlock goes ahead only when the local camera has a body.
    /// </summary>
    private static bool Prefix(bool force)
    {
        if (!Net.IsRunning) return true;
        if (force) return true;

        var body = ResolveActorBody();
        if (body == null)
        {
            if (PlayerCamera.main == null || PlayerCamera.main.body == null) return false;
            return true;
        }
        return Util.IsBodyLocal(body);

    }

    /// <summary>
    /// Prefers the body behind the current CoUtils override, which the Limb patch below sets, then
    /// the current speech speaker. Returns null when neither is set.
    /// </summary>
    private static Body ResolveActorBody()
    {
        var co = CoUtils_instance_MultiplayerPatch.cur_override_instance;
        if (co != null && co.TryGetComponent<Body>(out var ob) && ob != null)
            return ob;
        if (SpeechCharContext.speaker != null) return SpeechCharContext.speaker;
        return null;
    }
}

// routes CoUtils to the limb's own body while attaching a prosthetic or mending a bone
[HarmonyPatch(typeof(Limb), nameof(Limb.AttachProsthetic))]
[HarmonyPatch(typeof(Limb), nameof(Limb.MendBone))]
internal static class Limb_AchievementOwner_MultiplayerPatch
{
    internal static Body AttachingBody;

    /// <summary>
    /// __state carries the previous CoUtils override over to Postfix. AttachingBody is set even
    /// offline, but the override is only swapped while networked and when the limb has a body.
    /// </summary>
    private static void Prefix(Limb __instance, ref CoUtils __state)
    {
        AttachingBody = __instance != null ? __instance.body : null;
        __state = null;
        if (!Net.IsRunning) return;
        if (__instance == null || __instance.body == null) return;
        var body = __instance.body;

        __state = CoUtils_instance_MultiplayerPatch.cur_override_instance;
        CoUtilsMultiplayer.SelectForMPOverride(CoUtilsMultiplayer.GetCoUtilsInstance(body));
    }

    /// <summary>
    /// Clears AttachingBody and puts back the override that Prefix saved.
    /// </summary>
    private static void Postfix(ref CoUtils __state)
    {
        AttachingBody = null;
        if (!Net.IsRunning) return;
        CoUtils_instance_MultiplayerPatch.cur_override_instance = __state;
    }
}

[HarmonyPatch(typeof(MindwipeScript), nameof(MindwipeScript.Start))]
public static class MindwipeScript_Start_MultiplayerPatch
{
    /// <summary>
    /// For the local body, SetNetHealthSyncIgnoreTime(1f) is called on the local player's NetBody
    /// and the game's Start runs. For a remote body Start is skipped: a wipe that is already active
    /// does nothing, otherwise WipeRoutine is started by name, and while networked the patch below
    /// swaps in its own copy.
    /// </summary>
    private static bool Prefix(MindwipeScript __instance)
    {
        if (!Net.IsRunning) return true;
        if (__instance.GetComponent<Body>().IsBodyLocal())
        {
            if (ScavPlayer.LocalPlayer != null && ScavPlayer.LocalPlayer.TryGetNetBody(out var localNetBody))
            {
                localNetBody.SetNetHealthSyncIgnoreTime(1f);
            }
            return true;
        }
        else
        {
            if (__instance.active)
            {
                return false;
            }
            __instance.StartCoroutine("WipeRoutine");
            return false;
        }
    }
}

[HarmonyPatch(typeof(MindwipeScript), nameof(MindwipeScript.WipeRoutine))]
public static class MindwipeScript_WipeRoutine_MultiplayerPatch
{
    /// <summary>
    /// Runs the wipe on any peer. After a 2-second wait come 3 seconds of ragdoll, shock and rising
    /// pain, and then the body is left asleep and unconscious with INT and its experience zeroed.
    /// Camera, music and vignette changes only happen on the peer that owns the body. Recipe memory
    /// is cleared only when that peer is a client.
    /// </summary>
    public static System.Collections.IEnumerator Copypasted_WipeRoutine(MindwipeScript __instance)
    {
        yield return new WaitForSeconds(2f);
        Body body = __instance.GetComponent<Body>();
        float timer = 0f;
        while (timer < 3f)
        {
            body.Ragdoll();
            body.shock = 20f;
            body.hearingLoss += Time.deltaTime * 50f;
            if (body.IsBodyLocal())
            {
                PlayerCamera.main.bonusAbber += Time.deltaTime * 8f;
            }
            foreach (Limb limb in body.limbs)
            {
                limb.rb.angularVelocity += UnityEngine.Random.Range(-400f, 400f);
                limb.rb.velocity += UnityEngine.Random.insideUnitCircle * 2f;
                limb.pain += Time.deltaTime * 100f;
            }
            timer += Time.deltaTime;
            yield return null;
        }
        foreach (Limb limb in body.limbs)
        {
            limb.pain = 0f;
        }
        body.consciousness = 0f;
        body.energy = 0f;
        body.sleeping = true;
        body.hearingLoss = 80f;
        body.strokeAmount = 0f;
        if (body.alive)
        {
            body.brainHealth += 50f;
        }
        body.skills.INT = 0;
        body.skills.expINT = 0f;
        body.skills.UpdateExpBoundaries();
        if (body.IsBodyLocal())
        {
            if (Net.IsClient)
            {
                foreach (Recipe recipe in Recipes.recipes)
                {
                    recipe.hasMadeBefore = false;
                }
            }
            MusicManager.main.StopSong();
            var vignette = UnityEngine.Object.Instantiate(Resources.Load("Special/MindwipeVignette"), PlayerCamera.main.mainCanvas.transform) as GameObject;
            vignette.transform.SetAsFirstSibling();
            vignette.AddComponent<MindwipeMPTracker>().go = vignette;
        }
        __instance.active = true;
    }

    /// <summary>
    /// Substitutes the copy above for the original coroutine whenever networking is running.
    /// </summary>
    private static bool Prefix(MindwipeScript __instance, ref System.Collections.IEnumerator __result)
    {
        if (!Net.IsRunning) return true;
        __result = Copypasted_WipeRoutine(__instance);
        return false;
    }

    /// <summary>
    /// Sits on the spawned vignette. On any frame where its own GameObject has no MindwipeScript,
    /// it destroys the vignette object and then itself.
    /// </summary>
    private class MindwipeMPTracker : MonoBehaviour
    {
        public GameObject go;

        private void Update()
        {
            if (!TryGetComponent<MindwipeScript>(out _))
            {
                if (go != null)
                {
                    Destroy(go);
                }
                if (this != null)
                {
                    Destroy(this);
                }
            }
        }
    }
}

[HarmonyPatch(typeof(Skills), nameof(Skills.CheckForLevelUp))]
public static class Skills_CheckForLevelUp_MultiplayerPatch
{
    /// <summary>
    /// Keeps xp inside int range before the level check. 2147483520 is the largest float below
    /// 2^31, and a negative xp is replaced by int.MaxValue / 2, which is 1073741823.
    /// </summary>
    private static void Prefix(Skills __instance, ref int level, ref float xp, ref int xpToLevel)
    {
        if (xp >= int.MaxValue)
        {
            xp = 2147483520f;
            return;
        }
        else if (xp < 0)
        {
            xp = int.MaxValue / 2;
        }
    }

    /// <summary>
    /// Forces a false result for skills that belong to a remote player's body, so only the owner's
    /// peer reports a level-up. Skills that match no player body keep the game's result.
    /// </summary>
    private static void Postfix(Skills __instance, ref bool __result)
    {
        if (!Net.IsRunning) return;
        foreach (var body in ScavPlayer.BodyToPlayerDict.Keys)
        {
            if (body.skills == __instance)
            {
                if (Util.IsBodyLocal(body))
                {
                    break;
                }
                __result = false;
                return;
            }
        }
    }
}

[HarmonyPatch(typeof(Skills), nameof(Skills.UpdateExpBoundaries))]
internal static class Skills_UpdateExpBoundaries_MultiplayerPatch
{
    /// <summary>
    /// Any negative stat cap is raised to int.MaxValue.
    /// </summary>
    private static void Postfix(Skills __instance)
    {
        if (__instance.maxSTR < 0) __instance.maxSTR = int.MaxValue;
        if (__instance.maxINT < 0) __instance.maxINT = int.MaxValue;
        if (__instance.maxRES < 0) __instance.maxRES = int.MaxValue;
    }
}

[HarmonyPatch(typeof(Skills), nameof(Skills.AddExp))]
internal static class Skills_AddExp_MultiplayerPatch
{
    private static void Prefix(Skills __instance, int stat, float xp)
    {
    }
}

[HarmonyPatch(typeof(PantSound), nameof(PantSound.Bark))]
internal static class PantSound_Bark_MultiplayerPatch
{
    /// <summary>
    /// Stores the real-time moment of the bark on the body's NetBody.
    /// </summary>
    private static void Postfix(PantSound __instance)
    {
        if (!Net.IsRunning) return;
        if (__instance.body != null &&
            __instance.body.TryGetNetBody(out var netbody))
        {
            netbody.lastTimeBark = Time.realtimeSinceStartupAsDouble;
        }
    }
}

// keeps jump input local to its body, tells the host about client jumps and relays host-side jumps
[HarmonyPatch(typeof(Body), nameof(Body.Jump))]
internal static class Body_Jump_MultiplayerPatch
{
    /// <summary>
    /// Holds values captured before Jump runs and handed on to Postfix.
    /// </summary>
    private struct preJumpState
    {
        public bool last_wantsJumpInput;
        public bool last_reserved1;
    }

    /// <summary>
    /// Records the local jump-input flag before the game's Jump can change it, and first ends any
    /// piggyback on this body.
    /// </summary>
    private static bool Prefix(Body __instance, ref preJumpState __state)
    {
        __state.last_wantsJumpInput = PlayerCamera.main.wantsJumpInput;
        if (__instance.TryGetComponent<NetBody>(out var nb))
            nb.StopPiggyback(false);
        return true;
    }

    /// <summary>
    /// If the body is local and Jump left wantsJumpInput false, a client tells the host about the
    /// jump. If the body is remote, the local flag is restored so another body's jump does not use
    /// up this player's input. The host then relays the jump by net id, unreliably, to the clients
    /// returned by GetListOfClientIdsExceptThisAndHost for that body.
    /// </summary>
    private static void Postfix(Body __instance, ref preJumpState __state)
    {
        if (__instance.IsBodyLocal())
        {
            if (!PlayerCamera.main.wantsJumpInput && Net.IsRunning && Net.IsClient && Util.IsWorldGenerated())
            {
                Multiplayer.Client_SendSimpleMessageToServer((byte)NetmsgId.SERVER_Player_Simulatejump, false);
            }
        }
        else
        {
            PlayerCamera.main.wantsJumpInput = __state.last_wantsJumpInput;
        }
        if (Net.IsServer && __instance.TryGetComponent<NetBody>(out var netbody))
        {
            var w = Net.CreateWriter(NetmsgId.CLIENT_PlayerJumpRelay);
            w.Put((ushort)netbody.netId);
            var method = LiteNetLib.DeliveryMethod.Unreliable;
            var targets = ServerMain.GetListOfClientIdsExceptThisAndHost(netbody);
            Net.Server_SendToClients(method, w, targets);
        }
    }
}
