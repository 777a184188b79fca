/*
 * Holds every setting of a multiplayer game as one value type, grouped by topic, with a default
 * for each. Defaults come from two places, the field initializers and the parameterless
 * constructor body. On new MultiplayerGameRules(), C# runs the initializers first and then the
 * body, so both apply. Being a struct, it is copied on assignment: Multiplayer.rules.X = y changes
 * the shared rules, but a local copy taken from Multiplayer.rules changes only that copy.
 */
using System;

namespace Together;

/// <summary>The host's rules for a game: set in the Game Rules panel, saved with the run, sent to clients.</summary>
[Serializable]
public struct MultiplayerGameRules
{
    // Lobby and joining
    public int PLAYER_COUNT_LIMIT;
    public bool LateJoinAllowed;
    /// <summary>
    /// An initializer of false or 0 only restates the zero value. default(MultiplayerGameRules) and
    /// array elements skip both the initializers and the constructor, so every bool starts false
    /// and every number 0.
    /// </summary>
    public bool LateJoinSpectate = false;
    public bool SpawnOnPlayer = true;
    public bool UnchippedIsIndividual = false;
    // Players on screen
    public bool ShowPlayerDirections = true;
    public bool EnableNametags;
    public bool EnableStatusIcons;
    public bool UnchippedHideNametags = true;
    public bool TeammateListUsesRange;
    // Text chat
    public bool EnableChatbox;
    public bool OnlyProximityChat = false;
    public bool UnchippedProximityChat = true;
    public bool SpeechImpairedChat = true;
    public bool HearingLossChat = true;
    public bool MindwipeDisablesChat = true;
    public bool DeadTextchat;
    // Voice
    public bool VoicechatEnabled;
    public int VoicechatQuality = 1;
    public float ProximityHearDistance = 40f;
    public bool SpeechImpairedVC = true;
    public bool HearingLossVC = true;
    public bool DeadVoicechat;
    public bool SleepingMute = true;
    public bool CharacterYapPublic;
    public bool EnableMP3Sync;
    // Death
    public bool Permadeath = false;
    public bool ReviveOnNextLevel = true;
    public bool ReviveFromTrader = true;
    public bool RespawnKeepInventory;
    public bool RespawnKeepSkills = true;
    public bool TrackPlayerDeaths = true;
    public bool LastStandAllowed;
    public bool SpectateWhileUnconscious = true;
    public bool AllowSpectatorFreecam = false;
    // Interaction
    public bool AllowPush = true;
    public bool AlwaysAllowCarry;
    /// <summary>
    /// NetBody.Server_TryPiggyback counts the carrier plus each body beneath it and refuses the
    /// ride when the count exceeds this. With 2, a rider may mount a standing carrier (count 1) or
    /// one already riding someone (count 2), but not a third level; 0 refuses every ride.
    /// </summary>
    public int PiggybackMaxStack;
    public float PiggybackWeightMultiplier = 1f;
    public bool NoInventoryLock = false;
    public bool ConsentForFeeding = true;
    public int MinigameMaxPlayers = 2;
    // PVP
    public bool Teams = false;
    public bool PVP = false;
    public bool PVPCombatDismember = false;
    public bool PVPMoodDebuff = true;
    public float PVPDamageMultiplier = 1f;
    public bool AmputateHealthyPlayers;
    // Health
    public float AdditionalBrainRegen = 0f;
    public float AdditionalHealthRegen = 0f;
    public float AdditionalHealthDecay = 0f;
    public bool SelfharmWitnessMoodDebuff = true;
    // Layers
    public float LayerFinishPlrPercent;
    public float LayerFinishKeepXOffset = 0f;
    public int ScatterMinGroupSize = 1;
    public float ScatterPunishDistance = 0f;
    public float StragglerRadlinePercent = 0f;
    public float RadlineExtraDamage = 0f;
    public bool EnableSleep;
    public bool EnableTimeManipulation;
    // Saving
    public bool SavePlayerState;
    public bool SavePlayerInventory = true;
    public bool SavePlayerPosition = true;
    // Cheats and debugging
    public bool sv_cheats;
    public bool AllowClientCheatCommands;
    public bool DebugWorldSaveSystem = false;
    // Automatic host
    public bool AutoContinue;
    public int AutoMinPlrsToStart;
    public bool AutoExitWhenAllDied = false;
    public bool AutoExitWhenAllLeft = false;

    /// <summary>
    /// Sets the defaults that have no initializer. If a field were given a value both here and by
    /// initializer, the value set here would win, because the body runs last.
    /// </summary>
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
