/*
 * Keeps one participant's input state as synchronized variables and owns the matching ScavPlayer
 * GameObject. The server creates the entity through ServerCreatePlayer, which for non-host players
 * also registers a peer and a BasePlayerController. Clients build the GameObject on construction,
 * and Update retries until it exists. ApplyInput copies the synced values onto the ScavPlayer: the
 * host writes its own input in Update, and clients apply replicated values for other players in
 * VisualUpdate. Name or color changes re-run ApplyNameAndColor, and OnDestroy tears down the
 * GameObject and the server player.
 */
using LiteEntitySystem;
using LiteEntitySystem.Transport;
using Steamworks;
using System;
using UnityEngine;

namespace Together;
[EntityFlags(EntityFlags.UpdateOnClient)]
public class BasePlayer : PawnLogic {
	public readonly SyncString playerName = new();
    public SyncVar<ulong> playerSteamId;
    public SyncVar<Color24> playerColor;
    public SyncVar<SByteScalarVec2> Move;

    [SyncVarFlags(SyncFlags.Interpolated)]
    public SyncVar<Vector2> LookPos;
    [SyncVarFlags(SyncFlags.Interpolated)]
    public SyncVar<Vector2_4byte_512> CameraPos;
    [SyncVarFlags(SyncFlags.Interpolated)]
    public SyncVar<ShortScalarVec2> CursorPos;
    public SyncVar<bool> IsInPauseMenu;
    public SyncVar<bool> IsInConsole;
    public SyncVar<bool> IsWindowFocused;
    public SyncVar<bool> IsChatFocused;
    public SyncVar<bool> IsInCraftingMenu;
    public SyncVar<bool> IsInTradingMenu;
    public SyncVar<bool> ButtonAttack;
    public SyncVar<bool> ButtonIteminteract;
    public SyncVar<knetid> WoundviewTargetNetBodyId;
    public SyncVar<knetid> DragItemId;
    public SyncVar<knetid> MinigameCurrentItemId;
    public SyncVar<AnyObjectNetId> MinigameTargetObjectId;
    public SyncVar<byte> MinigameTypeId;
    public SyncVar<ushort> MinigameSessionId;
    public SyncVar<bool> MuteVC;
    public SyncVar<bool> MuteTC;
    public SyncVar<bool> IsInInventory;

    /// <summary>
    /// Stays null until CreatePlayerPrefab succeeds, so every method that touches it checks for
    /// null first.
    /// </summary>
    public ScavPlayer player { get; private set; }
    /// <summary>
    /// Null for the host, which gets no NetPlayer in ServerCreatePlayer.
    /// </summary>
    internal NetPlayer serverNetPlayer;
    public BasePlayer(EntityParams entityParams) : base(entityParams) {
        // Starts at 255 rather than the zero default.
        MinigameTypeId.Value = 255;
    }
    /// <summary>
    /// Requires player to be non-null. IsAltTab is the inverse of the focus flag. Move, LookPos,
    /// CameraPos, CursorPos and the minigame and mute values are not copied here.
    /// </summary>
    public void ApplyInput() {
        player.IsInPauseMenu = IsInPauseMenu.Value;
        player.IsInConsole = IsInConsole.Value;
        player.IsAltTab = !IsWindowFocused.Value;
        player.IsChatFocused = IsChatFocused.Value;
        player.IsInCraftingMenu = IsInCraftingMenu.Value;
        player.ButtonAttack = ButtonAttack.Value;
        player.ButtonIteminteract = ButtonIteminteract.Value;
        player.IsInTradingMenu = IsInTradingMenu.Value;
        player.IsInInventory = IsInInventory.Value;
        player.WoundviewTargetNetBodyId = WoundviewTargetNetBodyId.Value;
        player.DragItemId = DragItemId.Value;
    }
    protected override void RegisterRPC(ref RPCRegistrator r) {
        base.RegisterRPC(ref r);
        // A color change runs the same handler that OnConstructed hooks to name changes, so
        // ApplyNameAndColor always gets the current name and color together.
        r.BindOnChange(this, ref playerColor, e => OnNameChange());
        // With ExecuteOnSync the timestamp is also refreshed when a new cursor value arrives by
        // sync. The handler does nothing until both player and its ServerPlayerState exist.
        r.BindOnChange(this, ref CursorPos, e => OnCursorMove(), flags: BindOnChangeFlags.ExecuteOnSync);
    }
    private void OnCursorMove() {
        if (player != null && player.ServerPlayerState != null) {
            player.ServerPlayerState.last_cursormove = Time.realtimeSinceStartupAsDouble;
        }
    }
    private void OnNameChange() {
        if (player != null) {
            player.ApplyNameAndColor(playerName.Value, playerColor.Value);
        }
    }
    /// <summary>
    /// When the Steam transport is active and the entity's SteamID is not yet in the cached lobby
    /// member list, this returns null without creating anything. It refreshes the lobby info so
    /// that a later retry from Update can succeed.
    /// </summary>
    private static ScavPlayer CreatePlayerPrefab(BasePlayer playerEntity, string playerName, Color24 playerColor) {
        if (Net.TryGetSteamTransport(out _)) {
            ulong player_steamid = playerEntity.playerSteamId.Value;
            if (!KSteam.CURRENT_LOBBY.members.ContainsKey(new CSteamID(player_steamid))) {
                if (log.verbose) {
                    log.warn($"Player SteamID is not in member list: {player_steamid}");
                }
                KSteam.UpdateLobbyInfo(KSteam.CURRENT_LOBBY.lobby_steamID, ref KSteam.CURRENT_LOBBY);
                return null;
            }
        }
        GameObject plrgo = new GameObject("Player") {
            hideFlags = HideFlags.HideAndDontSave
        };
        UnityEngine.Object.DontDestroyOnLoad(plrgo);
        ScavPlayer plr = plrgo.AddComponent<ScavPlayer>();
        playerEntity.player = plr;
        // OwnerId 0 is the server-owned entity, which is the host. It is flagged as host on every
        // machine but is local only on the server itself. Any other entity is local only where it
        // is locally controlled.
        if (playerEntity.OwnerId == 0) {
            if (Net.IsServer) {
                plr.IsLocal = true;
                ScavPlayer.LocalPlayer = plr;
            }
            plr.IsHost = true;
        } else if (playerEntity.IsLocalControlled) {
            plr.IsLocal = true;
            ScavPlayer.LocalPlayer = plr;
        }
        // The owner id is narrowed to ushort before becoming a knetid, e.g. OwnerId 3 gives
        // playerId 3.
        plr.playerId = (knetid)(ushort)playerEntity.OwnerId;
        plr.playerName = playerName;
        plr.playerColor = playerColor;
        plr.BasePlayer = playerEntity;
        plr.SteamId = playerEntity.playerSteamId.Value;
        plr.ApplyNameAndColor(plr.playerName, plr.playerColor);
        return plr;
    }
    /// <summary>
    /// The host gets no peer, no NetPlayer and no controller, so its input comes from Update
    /// instead. A non-host peer gets the assigned player id so its sends reach that player.
    /// </summary>
    internal static BasePlayer ServerCreatePlayer(string playerName, ulong steamId, Color24 playerColor, bool isHost) {
        NetPlayer serverPlayer = null;
        if (!isHost) {
            LESGallanixNetServerPeer peer = new LESGallanixNetServerPeer();
            serverPlayer = Net.ServerEntityManager.AddPlayer(peer);
            peer.plrId = (ushort)serverPlayer.Id;
        }
        // The values are set in the init callback, so they already hold when the construction
        // callbacks read them.
        BasePlayer ent = Net.ServerEntityManager.AddEntity<BasePlayer>(e => {
            e.playerSteamId.Value = steamId;
            e.playerName.Value = playerName;
            e.playerColor.Value = playerColor;
        });
        ent.serverNetPlayer = serverPlayer;
        if (!isHost) {
            Net.ServerEntityManager.AddController<BasePlayerController>(serverPlayer, ent);
        }
        // The return value is not needed because CreatePlayerPrefab assigns ent.player itself, and
        // it may be null.
        CreatePlayerPrefab(ent, playerName, playerColor);
        return ent;
    }
    protected override void OnConstructed() {
        base.OnConstructed();
        CreatePlayerGameObject();
        playerName.ValueChanged += e => OnNameChange();
    }
    private void CreatePlayerGameObject() {
        // On Steam, creation waits while the SteamID is still zero, because CreatePlayerPrefab
        // looks that id up in the lobby members. Update keeps retrying.
        if (player == null && Net.IsClient) { //Create GameObject when it's not created yet
            if (Net.TryGetSteamTransport(out _) && playerSteamId.Value == 0) {
                return;
            }
            CreatePlayerPrefab(this, playerName.Value, playerColor.Value);
        }
    }
    protected override void OnLateConstructed() {
        base.OnLateConstructed();
    }
    protected override void OnSyncGroupsChanged(SyncGroup enabledGroups) {
        base.OnSyncGroupsChanged(enabledGroups);
    }
    protected override void OnLagCompensationStart() {
        base.OnLagCompensationStart();
    }
    protected override void OnLagCompensationEnd() {
        base.OnLagCompensationEnd();
    }
    /// <summary>
    /// Cleanup runs only if the GameObject was ever created. The back-reference is cleared before
    /// the GameObject is destroyed.
    /// </summary>
    protected override void OnDestroy() {
        base.OnDestroy();
        if (player != null) {
            Net.RemoveServerPlayer(serverNetPlayer);
            serverNetPlayer = null;
            player.BasePlayer = null;
            GameObject.Destroy(player.gameObject);
            player = null;
        }
    }
    /// <summary>
    /// On the host, this tick's input is collected directly, written to the sync vars and applied,
    /// without the controller. Until the GameObject exists, each tick retries its creation.
    /// </summary>
    protected override void Update() {
        base.Update();
        if (player != null) {
            if (IsServer && IsLocalControlled) {
                PlayerInputPacket packet = default;
                packet.CollectInput();
                packet.SetInput(this);
                ApplyInput();
            }
        } else {
            CreatePlayerGameObject();
        }
    }
    /// <summary>
    /// On clients, players this machine does not control are applied every visual frame from
    /// replicated values. The locally controlled player is applied through the controller instead.
    /// </summary>
    protected override void VisualUpdate() {
        base.Update();
        if (player != null && !IsServer && !IsLocalControlled) {
            ApplyInput();
        }
    }
}
