using System;

namespace Together;

/// <summary>The host's rules for a game: set in the Game Rules panel, saved with the run, sent to clients.</summary>
[Serializable]
public struct MultiplayerGameRules
{
    // Lobby and joining
    public int PLAYER_COUNT_LIMIT;
    public bool LateJoinAllowed;
    public bool LateJoinSpectate;
    public bool SpawnOnPlayer;
    public bool UnchippedIsIndividual;
    // Players on screen
    public bool ShowPlayerDirections;
    public bool EnableNametags;
    public bool EnableStatusIcons;
    public bool UnchippedHideNametags;
    public bool TeammateListUsesRange;
    // Text chat
    public bool EnableChatbox;
    public bool OnlyProximityChat;
    public bool UnchippedProximityChat;
    public bool SpeechImpairedChat;
    public bool HearingLossChat;
    public bool MindwipeDisablesChat;
    public bool DeadTextchat;
    // Voice
    public bool VoicechatEnabled;
    public float ProximityHearDistance;
    public bool SpeechImpairedVC;
    public bool HearingLossVC;
    public bool DeadVoicechat;
    public bool SleepingMute;
    public bool CharacterYapPublic;
    public bool EnableMP3Sync;
    // Death
    public bool Permadeath;
    public bool ReviveOnNextLevel;
    public bool ReviveFromTrader;
    public bool RespawnKeepInventory;
    public bool RespawnKeepSkills;
    public bool TrackPlayerDeaths;
    public bool LastStandAllowed;
    public bool SpectateWhileUnconscious;
    public bool AllowSpectatorFreecam;
    // Interaction
    public bool AllowPush;
    public bool AlwaysAllowCarry;
    public int PiggybackMaxStack;
    public float PiggybackWeightMultiplier;
    public bool NoInventoryLock;
    public bool ConsentForFeeding;
    public int MinigameMaxPlayers;
    // PVP
    public bool Teams;
    public bool PVP;
    public bool PVPCombatDismember;
    public bool PVPMoodDebuff;
    public float PVPDamageMultiplier;
    public bool AmputateHealthyPlayers;
    // Health
    public float AdditionalBrainRegen;
    public float AdditionalHealthRegen;
    public float AdditionalHealthDecay;
    public bool SelfharmWitnessMoodDebuff;
    // Layers
    public float LayerFinishPlrPercent;
    public float LayerFinishKeepXOffset;
    public int ScatterMinGroupSize;
    public float ScatterPunishDistance;
    public float StragglerRadlinePercent;
    public float RadlineExtraDamage;
    public bool EnableSleep;
    public bool EnableTimeManipulation;
    // Saving
    public bool SavePlayerState;
    public bool SavePlayerInventory;
    public bool SavePlayerPosition;
    // Cheats and debugging
    public bool sv_cheats;
    public bool AllowClientCheatCommands;
    public bool DebugWorldSaveSystem;
    // Automatic host
    public bool AutoContinue;
    public int AutoMinPlrsToStart;
    public bool AutoExitWhenAllDied;
    public bool AutoExitWhenAllLeft;

    public MultiplayerGameRules()
    {
        PLAYER_COUNT_LIMIT = 8;
        LateJoinAllowed = true;
        LateJoinSpectate = false;
        SpawnOnPlayer = true;
        UnchippedIsIndividual = false;
        ShowPlayerDirections = true;
        EnableNametags = true;
        EnableStatusIcons = true;
        UnchippedHideNametags = true;
        TeammateListUsesRange = false;
        EnableChatbox = true;
        OnlyProximityChat = false;
        UnchippedProximityChat = true;
        SpeechImpairedChat = true;
        HearingLossChat = true;
        MindwipeDisablesChat = true;
        DeadTextchat = false;
        VoicechatEnabled = true;
        ProximityHearDistance = 40f;
        SpeechImpairedVC = true;
        HearingLossVC = true;
        DeadVoicechat = false;
        SleepingMute = true;
        CharacterYapPublic = true;
        EnableMP3Sync = true;
        Permadeath = false;
        ReviveOnNextLevel = true;
        ReviveFromTrader = true;
        RespawnKeepInventory = false;
        RespawnKeepSkills = true;
        TrackPlayerDeaths = true;
        LastStandAllowed = true;
        SpectateWhileUnconscious = true;
        AllowSpectatorFreecam = false;
        AllowPush = true;
        AlwaysAllowCarry = false;
        PiggybackMaxStack = 2;
        PiggybackWeightMultiplier = 1f;
        NoInventoryLock = false;
        ConsentForFeeding = true;
        MinigameMaxPlayers = 2;
        Teams = false;
        PVP = false;
        PVPCombatDismember = false;
        PVPMoodDebuff = true;
        PVPDamageMultiplier = 1f;
        AmputateHealthyPlayers = false;
        AdditionalBrainRegen = 0f;
        AdditionalHealthRegen = 0f;
        AdditionalHealthDecay = 0f;
        SelfharmWitnessMoodDebuff = true;
        LayerFinishPlrPercent = 1f;
        LayerFinishKeepXOffset = 0f;
        ScatterMinGroupSize = 1;
        ScatterPunishDistance = 0f;
        StragglerRadlinePercent = 0f;
        RadlineExtraDamage = 0f;
        EnableSleep = true;
        EnableTimeManipulation = false;
        SavePlayerState = true;
        SavePlayerInventory = true;
        SavePlayerPosition = true;
        sv_cheats = false;
        AllowClientCheatCommands = false;
        DebugWorldSaveSystem = false;
        AutoContinue = false;
        AutoMinPlrsToStart = 2;
        AutoExitWhenAllDied = false;
        AutoExitWhenAllLeft = false;
    }

    /// <summary>Sleeping is off for this game.</summary>
    public bool DisableSleep => !EnableSleep;
}
