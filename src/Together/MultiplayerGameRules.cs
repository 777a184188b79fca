using System;

namespace Together;

/// <summary>The host's rules for a game: set in the Game Rules panel, saved with the run, sent to clients.</summary>
[Serializable]
public struct MultiplayerGameRules
{
    // Lobby and joining
    public int PLAYER_COUNT_LIMIT;
    public bool LateJoinAllowed;
    // Players on screen
    public bool EnableNametags;
    public bool EnableStatusIcons;
    public bool TeammateListUsesRange;
    // Text chat
    public bool EnableChatbox;
    public bool DeadTextchat;
    // Voice
    public bool VoicechatEnabled;
    public bool DeadVoicechat;
    public bool CharacterYapPublic;
    public bool EnableMP3Sync;
    // Death
    public bool RespawnKeepInventory;
    public bool LastStandAllowed;
    // Interaction
    public bool AlwaysAllowCarry;
    public int PiggybackMaxStack;
    // PVP
    public bool AmputateHealthyPlayers;
    // Layers
    public float LayerFinishPlrPercent;
    public bool EnableSleep;
    public bool EnableTimeManipulation;
    // Saving
    public bool SavePlayerState;
    // Cheats and debugging
    public bool sv_cheats;
    public bool AllowClientCheatCommands;
    // Automatic host
    public bool AutoContinue;
    public int AutoMinPlrsToStart;

    public MultiplayerGameRules()
    {
        PLAYER_COUNT_LIMIT = 8;
        LateJoinAllowed = true;
        EnableNametags = true;
        EnableStatusIcons = true;
        TeammateListUsesRange = false;
        EnableChatbox = true;
        DeadTextchat = false;
        VoicechatEnabled = true;
        DeadVoicechat = false;
        CharacterYapPublic = true;
        EnableMP3Sync = true;
        RespawnKeepInventory = false;
        LastStandAllowed = true;
        AlwaysAllowCarry = false;
        PiggybackMaxStack = 2;
        AmputateHealthyPlayers = false;
        LayerFinishPlrPercent = 1f;
        EnableSleep = true;
        EnableTimeManipulation = false;
        SavePlayerState = true;
        sv_cheats = false;
        AllowClientCheatCommands = false;
        AutoContinue = false;
        AutoMinPlrsToStart = 2;
    }

    /// <summary>Sleeping is off for this game.</summary>
    public bool DisableSleep => !EnableSleep;
}
