/*
 * Keeps a host-controlled multiplayer skin lock and decides whether the local player may change
 * skin. SkinLock is a static front over one SkinLockState. On the host, SetLocked updates that
 * state, announces real changes in chat, notifies MpSkinSync and broadcasts a JSON payload on
 * LockChannel. Clients pass received payloads to ApplyRemote, where allowOneChange can grant one
 * change while locked; ConsumeChoice spends that grant. Chat lines are sent by reflection into the
 * multiplayer assembly.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Reflection;

internal static class SkinLock
{
    internal const string LockChannel = "spritereplacer.skin.lock";

    private static readonly SkinLockState State = new SkinLockState();

    internal static bool IsLocked => State.IsLocked;
    internal static bool HasLocalSkin { get => State.HasLocalSkin; set => State.HasLocalSkin = value; }
    internal static bool HadLocalSkin { get => State.HadLocalSkin; set => State.HadLocalSkin = value; }
    internal static bool CanChangeOnce => State.CanChangeOnce;
    /// <summary>
    /// Feeds the multiplayer-active flag and the MpSkinSync cooldown into the state check.
    /// </summary>
    internal static bool CanChangeLocal => State.CanChangeLocal(MpBody.IsActive, MpSkinSync.IsCoolingDown);

    internal static void Toggle()
    {
        if (!MpBody.IsHost) return;
        SetLocked(!IsLocked);
    }

    internal static void SetLocked(bool locked)
    {
        if (!MpBody.IsHost) return;
        // changed is true only when the value flips, but a repeat call still clears the one-change
        // grant and rebroadcasts.
        bool changed = State.SetLocked(locked);

        Log("host set locked=" + locked + ".");
        if (changed)
        {
            Announce(locked);
            MpSkinSync.OnLockChanged();
        }

        // Payload(false) sends allowOneChange false, so a host broadcast never grants a one-time
        // change.
        try { CUCoreLib.Networking.MultiplayerApi.Broadcast(LockChannel, Payload(false), false, true); }
        catch (Exception ex) { Log("broadcast failed: " + ex.Message); }

        SkinMenuUI.RefreshLockUi();
    }

    internal static void ApplyRemote(JToken token)
    {
        var payload = token as JObject;
        if (payload == null) return;
        var lockedToken = payload["locked"];
        if (lockedToken == null) return;

        // A missing allowOneChange field reads as false.
        bool allowOneChange = payload["allowOneChange"] != null && payload["allowOneChange"].Value<bool>();
        if (State.ApplyRemote(lockedToken.Value<bool>(), allowOneChange))
            Announce(IsLocked);

        // A grant kept from an earlier payload also reopens the popup here.
        if (CanChangeOnce)
            SkinMenuUI.OpenPopupForChoice();

        SkinMenuUI.RefreshLockUi();
    }

    internal static void ConsumeChoice()
    {
        if (!State.ConsumeChoice()) return;
        SkinMenuUI.RefreshLockUi();
    }

    internal static JObject Payload(bool allowOneChange,
                                    float retryIn = 0f, int strikes = 0,
                                    bool accepted = false)
    {
        var p = new JObject { ["locked"] = IsLocked, ["allowOneChange"] = allowOneChange };
        // Retry fields appear only when retryIn is positive: Payload(false, 5f, 2) adds retryIn 5,
        // strikes 2 and accepted false, while retryIn 0 drops strikes and accepted.
        if (retryIn > 0f) { p["retryIn"] = retryIn; p["strikes"] = strikes; p["accepted"] = accepted; }
        return p;
    }

    internal static void Reset()
    {
        // HadLocalSkin alone does not count, so it stays set when this returns early.
        if (!State.IsLocked && !State.HasLocalSkin && !State.CanChangeOnce) return;
        State.Reset();
        SkinMenuUI.RefreshLockUi();
    }

    private static void Announce(bool locked)
    {
        ChatMessage(locked
            ? "[Skin Replacer] The host locked all skins."
            : "[Skin Replacer] The host released the skin lock.");
    }

    internal static void AnnounceRateLimit(int seconds, int strikes, bool lastSkinShared)
    {
        // A shared last skin takes priority; otherwise two or more strikes give the
        // repeated-requests reason.
        string reason = lastSkinShared ? "The last skin is shared. "
                      : strikes >= 2 ? "Repeated requests. "
                      : "";
        ChatMessage("[Skin Replacer] " + reason +
                    "Skin changes paused for " + MpCooldown.FormatDuration(seconds) + ".");
    }

    internal static void AnnounceCacheCleared(int count)
    {
        if (!MpBody.IsActive) return;
        ChatMessage(count == 0
            ? "[Skin Replacer] The skin cache is empty."
            : "[Skin Replacer] Cleared " + count + " cached skins.");
    }

    private static void ChatMessage(string message)
    {
        try
        {
            var asm = CUCoreLib.Networking.MultiplayerApi.GallanixMpAssembly;
            var chatType = asm?.GetType("Together.Chat");
            if (chatType == null) return;
            // The third parameter is by-ref bool, so args must hold a boxed bool slot; Invoke with
            // a null target calls a static method, and a missing type or method drops the message
            // silently.
            var method = chatType.GetMethod("LogMessage",
                new[] { typeof(string), typeof(string), typeof(bool).MakeByRefType() });
            if (method == null) return;
            object[] args = { message, string.Empty, false };
            method.Invoke(null, args);
        }
        catch (Exception ex) { Log("chat failed: " + ex.Message); }
    }

    private static void Log(string message)
    {
        if (SpriteReplacerPlugin.Log == null || string.IsNullOrEmpty(message)) return;
        // Only the host-lock line and messages containing "fail" in any case are written.
        if (message.StartsWith("host set locked=", StringComparison.Ordinal) ||
            message.IndexOf("fail", StringComparison.OrdinalIgnoreCase) >= 0)
            SpriteReplacerPlugin.Log.LogInfo("[MP lock] " + message);
    }
}

internal sealed class SkinLockState
{
    internal bool IsLocked { get; private set; }
    internal bool HasLocalSkin { get; set; }
    internal bool HadLocalSkin { get; set; }
    internal bool CanChangeOnce { get; private set; }

    /// <summary>
    /// Checks run in order: outside multiplayer, always allowed; rate-limited, refused; unlocked or
    /// holding a grant, allowed; otherwise allowed only with no current or past local skin, so
    /// locked with HadLocalSkin true gives false.
    /// </summary>
    internal bool CanChangeLocal(bool multiplayerActive, bool rateLimited = false)
    {
        if (!multiplayerActive) return true;
        if (rateLimited) return false;
        if (!IsLocked) return true;
        if (CanChangeOnce) return true;
        return !HasLocalSkin && !HadLocalSkin;
    }

    internal bool SetLocked(bool locked)
    {
        bool changed = IsLocked != locked;
        IsLocked = locked;
        // The host path clears the grant even when the lock value is unchanged.
        CanChangeOnce = false;
        return changed;
    }

    internal bool ApplyRemote(bool locked, bool allowOneChange)
    {
        bool wasLocked = IsLocked;
        IsLocked = locked;
        // Unlocking clears the grant; locking without allowOneChange keeps an existing grant.
        if (!IsLocked)
            CanChangeOnce = false;
        else if (allowOneChange)
            CanChangeOnce = true;
        return wasLocked != IsLocked;
    }

    internal bool ConsumeChoice()
    {
        if (!CanChangeOnce) return false;
        CanChangeOnce = false;
        return true;
    }

    internal void Reset()
    {
        IsLocked = false;
        HasLocalSkin = false;
        HadLocalSkin = false;
        CanChangeOnce = false;
    }
}
