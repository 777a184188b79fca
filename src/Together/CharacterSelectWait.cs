/*
 * Runs a multiplayer gate on the character select screen: the host opens a wait, each player picks
 * a species and readies up, and once the ready count reaches the lobby size the host loads the
 * run. On the host, readiness lives in `_selections` keyed by client id; `ReadyCount` and
 * `MaxCount` are derived from it and the lobby dictionary, then sent to clients, whose receivers
 * mirror the gate locally. Any change in readiness bumps a token that stops the delayed proceed
 * coroutine. Continuing a save seeds and locks each player's species from their save file, and
 * late joiners pick a species before receiving the start announcement. The Start button is found
 * by walking transform names, relabeled as a ready counter, and restored on reset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using TMPro;
using CasualtiesTogetherUtils;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace Together
{
    public static class CharacterSelectWait
    {
        /// <summary>
        /// True while the gate is open on this machine. On the host, the continue path also sets it
        /// briefly before `HostProceed` clears it.
        /// </summary>
        public static bool Waiting { get; private set; }
        public static bool LocalConfirmed { get; private set; }
        public static int ReadyCount { get; private set; }
        public static int MaxCount { get; private set; }
        public static bool LateJoinPicking { get; private set; }

        /// <summary>
        /// Reports the lock only while the gate is open, so a leftover `_speciesLocked` reads as
        /// false once `Waiting` drops.
        /// </summary>
        public static bool SpeciesLocked
        {
            get { return Waiting && _speciesLocked; }
        }

        /// <summary>
        /// Seconds of unscaled time the host waits once everyone is ready; any drop in readiness
        /// during that window stops the start.
        /// </summary>
        private const float ProceedDelaySeconds = 1f;

        /// <summary>
        /// Host-side record of who is ready: client id mapped to that player's clamped species. A
        /// missing key means not ready, and `ReadyCount` is this dictionary's size after pruning
        /// departed players.
        /// </summary>
        private static readonly Dictionary<knetid, byte> _selections =
            new Dictionary<knetid, byte>();
        /// <summary>
        /// Clients who must pick a species before joining a run already under way. An entry is
        /// removed when the client completes the join or leaves.
        /// </summary>
        private static readonly HashSet<knetid> _pendingLateJoin =
            new HashSet<knetid>();

        /// <summary>
        /// Marks a gate opened to continue a saved run. On the host it forces each player's saved
        /// species; on a client it mirrors the lock flag sent by the host.
        /// </summary>
        private static bool _pendingLoadSave;
        private static bool _pendingTutorial;
        private static bool _openedRunSettings;
        private static bool _speciesLocked;
        private static byte _lockedSpecies;
        /// <summary>
        /// Generation counter for the delayed proceed. `CancelProceed` increments it, and a running
        /// `ProceedAfterDelay` that captured an older value stops at its next check.
        /// </summary>
        private static int _proceedToken;
        /// <summary>
        /// One-time guards so the lobby events and button listeners are subscribed once for the
        /// lifetime of this static class.
        /// </summary>
        private static bool _netHooks;
        private static bool _uiHooks;

        private static Button _charSelectStart;
        private static Button _presetsNext;
        private static Button _charSelectBack;
        /// <summary>
        /// Buttons whose label was overwritten with ready text, kept with the original text so
        /// `RestoreReadyButtons` can put it back.
        /// </summary>
        private static readonly List<ReadyButton> _readyButtons = new List<ReadyButton>();
        /// <summary>
        /// Run-rule panels this class deactivated while showing character select;
        /// `RestoreRunRulePanels` reactivates them.
        /// </summary>
        private static readonly List<GameObject> _hiddenRunRulePanels = new List<GameObject>();

        private struct ReadyButton
        {
            public Button button;
            public TextMeshProUGUI label;
            public string originalText;
        }

        /// <summary>
        /// Subscribes to the lobby join and leave events, so the host can resize the gate as
        /// players come and go.
        /// </summary>
        private static void EnsureNetHooks()
        {
            if (_netHooks) return;
            _netHooks = true;
            ScavPlayer.OnPlayerJoined += OnLobbyPlayerJoined;
            ScavPlayer.OnPlayerLeft += OnLobbyPlayerLeft;
        }

        /// <summary>
        /// Sets `_uiHooks` before the lookups, so it runs once even if buttons are missing. The
        /// Presets `Start` button gets a listener that opens the gate. For CharSelect, a `Start`
        /// under `Bottom` is preferred because `FindDeepChild` returns the first depth-first match,
        /// which could be a different `Start`. The CharSelect Start button is only cached here for
        /// relabeling. Back gets the abort listener.
        /// </summary>
        public static void EnsureUiHooks(PreRunScript prs)
        {
            if (prs == null || _uiHooks) return;
            _uiHooks = true;

            Transform root = prs.runSettingsScreen != null ? prs.runSettingsScreen.transform : prs.transform;
            Transform presets = FindDeepChild(root, "Presets");
            Transform charSelect = FindCharSelectRoot(prs) ?? FindDeepChild(root, "CharSelect");

            if (presets != null)
            {
                Transform presetsStart = FindDeepChild(presets, "Start");
                if (presetsStart != null)
                {
                    _presetsNext = presetsStart.GetComponent<Button>();
                    if (_presetsNext != null) _presetsNext.onClick.AddListener(OnPresetsNextClicked);
                }
            }

            if (charSelect != null)
            {
                Transform charSelectStart = FindDeepChild(charSelect, "Start");
                Transform bottom = FindDeepChild(charSelect, "Bottom");
                if (bottom != null)
                {
                    Transform bottomStart = FindDeepChild(bottom, "Start");
                    if (bottomStart != null) charSelectStart = bottomStart;
                }
                if (charSelectStart != null) _charSelectStart = charSelectStart.GetComponent<Button>();

                Transform backButton = FindDeepChild(charSelect, "Back");
                if (backButton != null)
                {
                    _charSelectBack = backButton.GetComponent<Button>();
                    if (_charSelectBack != null) _charSelectBack.onClick.AddListener(OnCharSelectBackClicked);
                }
            }

            // Logs which of the three buttons were found, as booleans.
            log.warn(string.Format(
                "CharacterSelectWait UI hooks: next={0} start={1} back={2}",
                _presetsNext != null, _charSelectStart != null, _charSelectBack != null));
        }

        /// <summary>
        /// On the host during a gate, a new player raises `MaxCount` and is sent the wait message
        /// so their client enters the gate. The countdown is cancelled because the newcomer is not
        /// ready. For example, 2/2 ready, then a third joins: 2/3, and the start is stopped.
        /// </summary>
        private static void OnLobbyPlayerJoined(ScavPlayer plr)
        {
            if (!Net.IsServer || !Waiting || plr == null) return;
            RefreshCountsFromLobby();
            if (!plr.IsHost) SendWaitBeginTo(plr);
            BroadcastProgress();
            CancelProceed();
        }

        /// <summary>
        /// The late-join mark is dropped on any machine; the rest runs only on the host while
        /// waiting. Removing the leaver can complete the gate: with 2 of 3 ready, if the unready
        /// player leaves the count becomes 2/2 and the proceed is scheduled. `ReadyCount &gt; 0`
        /// keeps a gate with nobody ready from starting.
        /// </summary>
        private static void OnLobbyPlayerLeft(ScavPlayer plr)
        {
            if (plr != null) _pendingLateJoin.Remove(plr.playerId);
            if (!Net.IsServer || !Waiting) return;
            if (plr != null) _selections.Remove(plr.playerId);
            RefreshCountsFromLobby();
            BroadcastProgress();
            if (ReadyCount >= MaxCount && MaxCount > 0 && ReadyCount > 0)
                ScheduleProceed();
            else
                CancelProceed();
        }

        /// <summary>
        /// Host only; `Server_SelectChar` routes this client's next pick to
        /// `Server_CompleteLateJoin` instead of the gate.
        /// </summary>
        public static void Server_MarkPendingLateJoin(knetid clientId)
        {
            if (!Net.IsServer) return;
            _pendingLateJoin.Add(clientId);
        }

        public static bool IsPendingLateJoin(knetid clientId)
        {
            return _pendingLateJoin.Contains(clientId);
        }

        /// <summary>
        /// Tries the player's save file first, then the server's last known state for their
        /// persistent id. `chr` is 0 when neither has a species.
        /// </summary>
        public static bool TryResolveSavedSpecies(ScavPlayer plr, out byte chr)
        {
            if (TryReadSavedCharacter(plr, out chr)) return true;
            if (plr == null) return false;
            if (ServerMain.Server_LastPlayerStates.TryGetValue(plr.GetPersistentId(), out PlayerSavedState saved))
            {
                chr = (byte)CharacterSpawn.ClampChar(saved.charType);
                return true;
            }
            chr = 0;
            return false;
        }

        /// <summary>
        /// Proceeds only if the client was still marked pending. `Remove` returning false turns a
        /// repeated pick into a no-op, so no second character is created. The species is set and
        /// the character created before cargo and announcement are sent to this one client.
        /// </summary>
        public static void Server_CompleteLateJoin(knetid clientId, byte character)
        {
            if (!Net.IsServer) return;
            if (!_pendingLateJoin.Remove(clientId)) return;
            if (!ScavPlayer.TryGetPlayerFromClientId(clientId, out ScavPlayer plr) || plr == null) return;

            plr.selectedCharacter = (byte)CharacterSpawn.ClampChar(character);
            plr.CreateCharacter();
            BlueHeartMp.Server_TryApplyCargoToLateJoiner(plr);

            // Sends the stored start-game packet with the current run settings and the achievement
            // flag appended, followed by the seed, to the late joiner alone.
            var announce = Net.CreateWriter(NetmsgId.StartGameAnnouncement);
            announce.Put(ServerMain.LastStartGameAnnouncementPacket);
            announce.Put(WorldMP.CompileRunSettings(), true);
            AchievementBreakSync.WriteAnnouncementFlag(announce);
            var targets = new List<knetid>() { clientId };
            Net.Server_SendToClientsVeryReliable(announce, targets);

            ServerMain.Server_AnnounceSeed(new List<knetid>() { clientId });
            Multiplayer.DoMultiplayerStatusMessageLog(string.Format(
                "{0} joining as species {1}...", plr.playerName, plr.selectedCharacter));
        }

        /// <summary>
        /// Layout: one count byte, then a (ushort id, species byte) pair per player. Null players
        /// are skipped before counting, so the count matches the pairs written. The count is capped
        /// at 255 so it fits in a byte, and players past that are left out.
        /// </summary>
        public static void WriteSpeciesRoster(NetDataWriter writer)
        {
            if (writer == null) return;
            List<knetid> ids = new List<knetid>();
            List<byte> chars = new List<byte>();
            foreach (ScavPlayer p in ScavPlayer.AllPlayers)
            {
                if (p == null) continue;
                ids.Add(p.playerId);
                chars.Add((byte)CharacterSpawn.ClampChar(p.selectedCharacter));
            }
            int n = Mathf.Min(ids.Count, 255);
            writer.Put((byte)n);
            for (int i = 0; i < n; i++)
            {
                writer.Put((ushort)ids[i]);
                writer.Put(chars[i]);
            }
        }

        /// <summary>
        /// Stops early if the data runs out. Pairs for unknown ids are still read, which keeps the
        /// following pairs aligned.
        /// </summary>
        public static void ReadSpeciesRoster(NetDataReader reader)
        {
            if (reader == null || reader.EndOfData) return;
            reader.Get(out byte count);
            for (int i = 0; i < count; i++)
            {
                if (reader.EndOfData) break;
                reader.Get(out knetid pid);
                reader.Get(out byte chr);
                chr = (byte)CharacterSpawn.ClampChar(chr);
                if (ScavPlayer.TryGetPlayerFromClientId(pid, out ScavPlayer p) && p != null)
                    p.selectedCharacter = chr;
            }
        }

        /// <summary>
        /// Opens a one-slot gate for a late joiner: 0 of 1 ready. `OnStartOrLoadClicked` turns
        /// Start into a one-way `SetLocalReady(true)`, and the label reads Join until the player
        /// confirms.
        /// </summary>
        public static void Client_EnterLateJoinPick()
        {
            EnsureNetHooks();
            CancelProceed();
            LateJoinPicking = true;
            Waiting = true;
            LocalConfirmed = false;
            ReadyCount = 0;
            MaxCount = 1;
            if (PreRunScript.instance != null)
            {
                // `UpdateCharacterText` is called by name through Harmony's Traverse to refresh
                // the species label.
                Traverse.Create(PreRunScript.instance).Method("UpdateCharacterText").GetValue();
                EnsureUiHooks(PreRunScript.instance);
            }
            RestoreReadyButtons();
            ApplyLocalWaitUi();
            ForceCharSelectReadyVisual(PreRunScript.instance);
            Multiplayer.DoMultiplayerStatusMessageLog("Pick a species, then Join...");
        }

        /// <summary>
        /// True while a late joiner is still picking and has not confirmed.
        /// </summary>
        public static bool ShouldBlockStartGameAnnouncement()
        {
            return LateJoinPicking && !LocalConfirmed;
        }

        /// <summary>
        /// Listener on the Presets Start button. A client only sees a status message; the host
        /// opens a normal gate unless one is already open.
        /// </summary>
        private static void OnPresetsNextClicked()
        {
            if (!Net.IsRunning) return;
            if (Net.IsClient)
            {
                Multiplayer.DoMultiplayerStatusMessageLog("Waiting for host to pick a run...");
                return;
            }
            if (!Net.IsServer) return;
            if (!Waiting) OpenLobbyGate(false);
        }

        /// <summary>
        /// Returns only if a tutorial gate is already open. An open normal gate is reopened in
        /// tutorial mode, which clears its readiness.
        /// </summary>
        public static void HostBeginTutorialPick()
        {
            if (!Net.IsRunning || !Net.IsServer) return;
            if (Waiting && _pendingTutorial) return;
            OpenLobbyGate(true);
            if (UIMainMenu.IsOpen()) UIMainMenu.SetOpen(false);
        }

        /// <summary>
        /// Ignored during a late-join pick. The host aborts the gate for everyone. A client only
        /// leaves locally, and this path sends nothing to the host.
        /// </summary>
        private static void OnCharSelectBackClicked()
        {
            if (LateJoinPicking) return;
            if (!Waiting) return;
            if (Net.IsServer) AbortLobbyGate();
            else
            {
                Reset();
                ReleaseMenuDim();
            }
        }

        /// <summary>
        /// Works while waiting or late picking. Clients learn of the abort from the -1 progress
        /// sentinel that `Client_UpdateProgress` treats as a reset.
        /// </summary>
        public static void AbortLobbyGate()
        {
            if (!Net.IsServer || (!Waiting && !LateJoinPicking)) return;
            Reset();
            ReleaseMenuDim();
            BroadcastAbort();
            Multiplayer.DoMultiplayerStatusMessageLog("Left character select.");
        }

        /// <summary>
        /// Called on each UI tick while waiting. It brings `MaxCount` back in line with the lobby
        /// size and broadcasts only when that size changed. The net hooks are ensured even when the
        /// guard returns early.
        /// </summary>
        public static void EnsureHostLobbyGate()
        {
            EnsureNetHooks();
            if (!Net.IsRunning || !Net.IsServer || !Waiting || !Util.IsInMainMenu()) return;
            int want = Mathf.Max(1, ScavPlayer.ClientIdToPlayerDict.Count);
            if (want != MaxCount)
            {
                RefreshCountsFromLobby();
                BroadcastProgress();
            }
        }

        /// <summary>
        /// State is reset before `ApplyLocalWaitUi`, because the button text reads
        /// `ReadyCount`/`MaxCount`. Those counts are also set before `BroadcastWaitBegin`, because
        /// each wait message carries them. Any running countdown is cancelled first.
        /// </summary>
        private static void OpenLobbyGate(bool tutorial = false)
        {
            EnsureNetHooks();
            CancelProceed();
            RestoreReadyButtons();
            _pendingLoadSave = false;
            _pendingTutorial = tutorial;
            _speciesLocked = false;
            _selections.Clear();
            LocalConfirmed = false;
            Waiting = true;
            ReadyCount = 0;
            MaxCount = Mathf.Max(1, ScavPlayer.ClientIdToPlayerDict.Count);

            ApplyLocalWaitUi();
            BroadcastWaitBegin();
            BroadcastProgress();
            Multiplayer.DoMultiplayerStatusMessageLog(tutorial
                ? "Pick a character, then start the tutorial."
                : "Ready up to start...");
        }

        /// <summary>
        /// Writes the locked species back into the menu selection and the local player, undoing any
        /// browse, then refreshes the label.
        /// </summary>
        public static void EnforceLockedSpecies()
        {
            if (!_speciesLocked) return;
            PreRunScript.characterSelected = _lockedSpecies;
            if (ScavPlayer.LocalPlayer != null)
                ScavPlayer.LocalPlayer.selectedCharacter = _lockedSpecies;
            if (PreRunScript.instance != null)
                Traverse.Create(PreRunScript.instance).Method("UpdateCharacterText").GetValue();
        }

        /// <summary>
        /// Skips waiting for a continued save. Saved species are seeded, every player is recorded
        /// ready with their current species, and `HostProceed` runs at once. `Waiting` and
        /// `_pendingLoadSave` are set first so that `HostProceed` passes its guards and takes the
        /// load path.
        /// </summary>
        private static void HostContinueDirectly()
        {
            EnsureNetHooks();
            CancelProceed();
            RestoreReadyButtons();
            RestoreRunRulePanels();
            SetCharBrowseInteractable(PreRunScript.instance, true);
            LateJoinPicking = false;
            LocalConfirmed = false;
            _speciesLocked = false;
            _pendingLoadSave = true;
            _pendingTutorial = false;
            Waiting = true;
            // Seeding runs before the loop, so the loop copies saved species into `_selections`.
            SeedSavedCharacters();
            _selections.Clear();
            foreach (ScavPlayer p in ScavPlayer.AllPlayers)
            {
                if (p == null) continue;
                byte ch = (byte)CharacterSpawn.ClampChar(p.selectedCharacter);
                p.selectedCharacter = ch;
                _selections[p.playerId] = ch;
            }
            ReadyCount = _selections.Count;
            MaxCount = Mathf.Max(1, ScavPlayer.ClientIdToPlayerDict.Count);
            HostProceed();
        }

        /// <summary>
        /// Loading goes straight to `HostContinueDirectly` even if a gate is open, while a new run
        /// is ignored when a gate is already open.
        /// </summary>
        public static void HostBeginNewRun(bool loadSave)
        {
            if (!LobbyHostTransfer.AllowRun(loadSave)) return;
            if (!Net.IsRunning || !Net.IsServer) return;
            if (loadSave) { HostContinueDirectly(); return; }
            if (Waiting) return;
            OpenLobbyGate(false);
        }

        public static void HostBeginLoadRun() { HostContinueDirectly(); }

        /// <summary>
        /// Only players with a readable save change. For the local player, the menu's selection is
        /// updated too.
        /// </summary>
        private static void SeedSavedCharacters()
        {
            foreach (ScavPlayer p in ScavPlayer.AllPlayers)
            {
                if (TryReadSavedCharacter(p, out byte chr))
                {
                    p.selectedCharacter = chr;
                    if (p.IsLocal) PreRunScript.characterSelected = chr;
                }
            }
            if (PreRunScript.instance != null)
                Traverse.Create(PreRunScript.instance).Method("UpdateCharacterText").GetValue();
        }

        /// <summary>
        /// Reads `&lt;mpsavefolder&gt;/&lt;persistent id&gt;/save.sv`, unzips it and parses it as
        /// JSON. A top-level `character` wins over `body.charType`. For example, with no
        /// `character` and `body.charType` 3, `chr` becomes `ClampChar(3)`. Returns false while
        /// `PreserveSave` is set. Read or parse errors are logged and return false.
        /// </summary>
        public static bool TryReadSavedCharacter(ScavPlayer plr, out byte chr)
        {
            chr = 0;
            if (plr == null || SavesystemPatch.PreserveSave) return false;
            try
            {
                string path = Path.Combine(Path.Combine(SavesystemPatch.mpsavefolder, plr.GetPersistentId()), "save.sv");
                if (!File.Exists(path)) return false;
                var json = JObject.Parse(SaveSystem.Unzip(File.ReadAllBytes(path)));
                if (json["character"] != null)
                {
                    chr = (byte)CharacterSpawn.ClampChar((int)json["character"]);
                    return true;
                }
                if (json["body"] != null && json["body"]["charType"] != null)
                {
                    chr = (byte)CharacterSpawn.ClampChar((int)json["body"]["charType"]);
                    return true;
                }
            }
            catch (Exception ex)
            {
                log.warn("TryReadSavedCharacter failed for " + plr + ": " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Full local teardown of the gate. It also hides CharSelect, and closes the run settings
        /// screen only if this class opened it.
        /// </summary>
        public static void Reset()
        {
            CancelProceed();
            Waiting = false;
            LateJoinPicking = false;
            LocalConfirmed = false;
            ReadyCount = 0;
            MaxCount = 0;
            _pendingLoadSave = false;
            _pendingTutorial = false;
            _speciesLocked = false;
            _selections.Clear();
            RestoreReadyButtons();
            RestoreRunRulePanels();
            HideCharSelect();
            if (_openedRunSettings)
            {
                PreRunScript prs = PreRunScript.instance;
                if (prs != null && prs.runSettingsScreen != null)
                    prs.runSettingsScreen.SetActive(false);
                _openedRunSettings = false;
            }
            SetCharBrowseInteractable(PreRunScript.instance, true);
        }

        /// <summary>
        /// For a load, the host continues directly and a client just waits. For a new run with a
        /// gate open, Start is the ready button: a toggle, or a one-way confirm during a late join.
        /// With no gate, the host opens one.
        /// </summary>
        public static void OnStartOrLoadClicked(bool loadSave)
        {
            if (!LobbyHostTransfer.AllowRun(loadSave)) return;
            if (!Net.IsRunning) return;

            if (loadSave)
            {
                if (Net.IsClient)
                {
                    Multiplayer.DoMultiplayerStatusMessageLog("Waiting for host to continue...");
                    return;
                }
                if (!Net.IsServer) return;
                HostContinueDirectly();
                return;
            }

            if (Waiting)
            {
                if (LateJoinPicking) SetLocalReady(true);
                else ToggleLocalReady();
                return;
            }
            if (Net.IsClient)
            {
                Multiplayer.DoMultiplayerStatusMessageLog("Waiting for host to pick a run...");
                return;
            }
            if (!Net.IsServer) return;
            OpenLobbyGate(false);
        }

        /// <summary>
        /// With a lock, the browse is reverted. Otherwise the new species is resent with the
        /// current readiness: a ready player changing species updates the host's record and stays
        /// ready, while an unready one sends false, which only removes.
        /// </summary>
        public static void OnLocalCharacterBrowsed(int character)
        {
            if (!Net.IsRunning || !Waiting) return;
            if (_speciesLocked)
            {
                EnforceLockedSpecies();
                return;
            }
            byte ch = (byte)CharacterSpawn.ClampChar(character);
            if (ScavPlayer.LocalPlayer != null)
                ScavPlayer.LocalPlayer.selectedCharacter = ch;
            PreRunScript.characterSelected = ch;
            SendOrRecordReady(LocalConfirmed, ch);
        }

        public static void ToggleLocalReady()
        {
            if (!Net.IsRunning || !Waiting) return;
            SetLocalReady(!LocalConfirmed);
        }

        /// <summary>
        /// The species comes from the menu selection, clamped. Under a lock it is first overwritten
        /// with the locked species.
        /// </summary>
        public static void SetLocalReady(bool ready)
        {
            if (!Net.IsRunning || !Waiting) return;
            if (_speciesLocked) EnforceLockedSpecies();
            byte ch = (byte)CharacterSpawn.ClampChar(PreRunScript.characterSelected);
            if (ScavPlayer.LocalPlayer != null)
                ScavPlayer.LocalPlayer.selectedCharacter = ch;
            PreRunScript.characterSelected = ch;
            SendOrRecordReady(ready, ch);
            LocalConfirmed = ready;
            ForceCharSelectReadyVisual(PreRunScript.instance);
        }

        /// <summary>
        /// The host records its own readiness directly, which requires its local player to be
        /// registered in the lobby dictionary; otherwise it logs and drops the change. A client
        /// sends the readiness and species to the host.
        /// </summary>
        private static void SendOrRecordReady(bool ready, byte ch)
        {
            if (Net.IsServer)
            {
                ScavPlayer local = ScavPlayer.LocalPlayer;
                if (local == null || !ScavPlayer.ClientIdToPlayerDict.ContainsKey(local.playerId))
                {
                    log.warn(string.Format(
                        "[CharSelect] host ready failed: local={0} id={1} lobby={2}",
                        local != null,
                        local != null ? local.playerId.ToString() : "null",
                        ScavPlayer.ClientIdToPlayerDict.Count));
                    return;
                }
                Server_SetReady(local.playerId, ready, ch);
            }
            else ClientMain.Client_SendCharacterReady(ready, ch);
        }

        /// <summary>
        /// Called from the host's wait message. The suggested species becomes the local selection.
        /// When locked, it is also stored in `_lockedSpecies`, which `EnforceLockedSpecies`
        /// reapplies on each tick.
        /// </summary>
        public static void Client_EnterWait(int ready, int max, int suggestedChar, bool speciesLocked = false)
        {
            EnsureNetHooks();
            CancelProceed();
            LateJoinPicking = false;
            Waiting = true;
            LocalConfirmed = false;
            ReadyCount = ready;
            MaxCount = Mathf.Max(1, max);
            int sc = CharacterSpawn.ClampChar(suggestedChar);
            _pendingLoadSave = speciesLocked;
            _speciesLocked = speciesLocked;
            _lockedSpecies = (byte)sc;
            PreRunScript.characterSelected = sc;
            if (ScavPlayer.LocalPlayer != null)
                ScavPlayer.LocalPlayer.selectedCharacter = (byte)sc;
            if (PreRunScript.instance != null)
            {
                Traverse.Create(PreRunScript.instance).Method("UpdateCharacterText").GetValue();
                EnsureUiHooks(PreRunScript.instance);
            }
            RestoreReadyButtons();
            ApplyLocalWaitUi();
        }

        /// <summary>
        /// A negative ready count is the abort sentinel from `BroadcastAbort`.
        /// </summary>
        public static void Client_UpdateProgress(int ready, int max)
        {
            if (ready < 0)
            {
                Reset();
                ReleaseMenuDim();
                return;
            }
            ReadyCount = ready;
            MaxCount = Mathf.Max(1, max);
            ForceCharSelectReadyVisual(PreRunScript.instance);
        }

        /// <summary>
        /// Checks run in order: a late-join pick keeps its UI; an automatic host may start the run;
        /// the host aborts if the species page was left, or opens a gate if the page is shown
        /// without one; with no gate the stock button is restored; otherwise the open gate is
        /// maintained.
        /// </summary>
        public static void TickUi()
        {
            if (!Net.IsRunning || !Util.IsInMainMenu()) return;
            PreRunScript prs = PreRunScript.instance;
            if (prs == null) return;
            EnsureUiHooks(prs);

            if (LateJoinPicking)
            {
                ApplyLocalWaitUi();
                ForceCharSelectReadyVisual(prs);
                return;
            }

            // An automatic host starts the lobby's run once enough players are in, unless a host transfer is under
            // way or holds it, or the run is already loading: its own player is ready in the gate this opens.
            if (Net.IsServer && !Waiting && Multiplayer.rules.AutoContinue && ScavPlayer.AllPlayers.Count >= Multiplayer.rules.AutoMinPlrsToStart && !LobbyHostTransfer.HoldLobbyAutoStart
                && !LobbyHostTransfer.HasRequest && !LobbyHostTransfer.Busy && !Traverse.Create(prs).Field<bool>("startedLoading").Value)
            {
                // `HasSave` picks continue or new. A continue normally proceeds at once and clears
                // `Waiting`; if a new gate opened, the host readies itself in it.
                HostBeginNewRun(SaveSystem.HasSave());
                if (Waiting) SetLocalReady(true);
                return;
            }
            if (Net.IsServer && Waiting && Util.IsInMainMenu() && !IsSpeciesSelectPageVisible(prs))
            {
                AbortLobbyGate();
                return;
            }
            if (Net.IsServer && !Waiting && IsSpeciesSelectPageVisible(prs))
            {
                OpenLobbyGate(false);
                return;
            }
            if (!Waiting)
            {
                RestoreCharSelectStartStock(prs);
                return;
            }

            EnsureHostLobbyGate();
            SetCharBrowseInteractable(prs, !_speciesLocked);
            if (_speciesLocked) EnforceLockedSpecies();
            ForceCharSelectReadyVisual(prs);
        }

        /// <summary>
        /// Treated as visible only when CharSelect is active in the hierarchy, Presets is not, and
        /// CharSelect's `Bottom` child is active.
        /// </summary>
        private static bool IsSpeciesSelectPageVisible(PreRunScript prs)
        {
            Transform charSelect = FindCharSelectRoot(prs);
            if (charSelect == null || !charSelect.gameObject.activeInHierarchy) return false;
            Transform presets = null;
            if (prs.runSettingsScreen != null)
                presets = FindDeepChild(prs.runSettingsScreen.transform, "Presets");
            if (presets != null && presets.gameObject.activeInHierarchy) return false;
            Transform bottom = FindDeepChild(charSelect, "Bottom");
            return bottom != null && bottom.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Unknown clients are ignored. In a load gate, the saved species overrides the requested
        /// one. In a tutorial gate, the host readying starts at once with no delay. Otherwise a
        /// full count schedules the countdown and any shortfall cancels it. For example, with 3
        /// players, the third readies: 3/3 and the countdown is scheduled; one unreadies: 2/3 and
        /// it is cancelled.
        /// </summary>
        public static void Server_SetReady(knetid clientId, bool ready, byte character)
        {
            if (!Net.IsServer || !Waiting) return;
            if (!ScavPlayer.TryGetPlayerFromClientId(clientId, out ScavPlayer plr)) return;

            character = (byte)CharacterSpawn.ClampChar(character);
            if (_pendingLoadSave && TryReadSavedCharacter(plr, out byte saved))
                character = saved;

            plr.selectedCharacter = character;
            // If the player already has a body, it is synced and rebuilt when its species no
            // longer matches.
            if (plr.body != null)
            {
                NetBody nb = plr.netBody;
                if (nb != null && nb.syncBody != null)
                    CharacterSpawn.ApplySelectedToSyncBody(nb.syncBody, plr);
                CharacterSpawn.ServerRebuildBodyIfSpeciesMismatch(plr);
            }

            if (ready) _selections[clientId] = character;
            else _selections.Remove(clientId);

            RefreshCountsFromLobby();
            BroadcastProgress();

            if (_pendingTutorial && plr.IsHost && ready)
                HostProceed();
            else if (ReadyCount >= MaxCount && MaxCount > 0)
                ScheduleProceed();
            else
                CancelProceed();
        }

        /// <summary>
        /// `MaxCount` is never below 1. Departed ids are collected first and removed afterwards,
        /// because removing from a `Dictionary` while enumerating it throws.
        /// </summary>
        private static void RefreshCountsFromLobby()
        {
            MaxCount = Mathf.Max(1, ScavPlayer.ClientIdToPlayerDict.Count);
            List<knetid> stale = null;
            foreach (var kv in _selections)
            {
                if (!ScavPlayer.ClientIdToPlayerDict.ContainsKey(kv.Key))
                {
                    if (stale == null) stale = new List<knetid>();
                    stale.Add(kv.Key);
                }
            }
            if (stale != null)
                for (int i = 0; i < stale.Count; i++) _selections.Remove(stale[i]);
            ReadyCount = _selections.Count;
        }

        /// <summary>
        /// Cancelling first invalidates any earlier coroutine, so only the newest countdown can
        /// proceed.
        /// </summary>
        private static void ScheduleProceed()
        {
            CancelProceed();
            Util.StartCoroutine(ProceedAfterDelay(_proceedToken));
            Multiplayer.DoMultiplayerStatusMessageLog("All ready - starting...");
        }

        private static void CancelProceed() { _proceedToken++; }

        /// <summary>
        /// Rechecks the token, gate and counts every frame, so any readiness change or abort stops
        /// it. Unscaled time keeps `timeScale` from stretching the one second. The checks repeat
        /// after the loop because the last frame's changes happen after the final in-loop check.
        /// </summary>
        private static IEnumerator ProceedAfterDelay(int token)
        {
            float t = 0f;
            while (t < ProceedDelaySeconds)
            {
                if (token != _proceedToken || !Waiting || !Net.IsServer) yield break;
                if (ReadyCount < MaxCount || MaxCount <= 0) yield break;
                t += Time.unscaledDeltaTime;
                yield return null;
            }
            if (token != _proceedToken || !Waiting || !Net.IsServer) yield break;
            if (ReadyCount < MaxCount || MaxCount <= 0) yield break;
            HostProceed();
        }

        /// <summary>
        /// Does nothing while a host transfer is busy. The load and tutorial flags are copied
        /// before the state is cleared. Each recorded selection is applied to its player and body,
        /// then one world load runs and the gate state is cleared.
        /// </summary>
        private static void HostProceed()
        {
            if (LobbyHostTransfer.Busy) return;
            if (!Net.IsServer) return;
            bool loadSave = _pendingLoadSave;
            bool tutorial = _pendingTutorial;
            CancelProceed();
            Waiting = false;
            RestoreReadyButtons();
            RestoreRunRulePanels();
            Multiplayer.DoMultiplayerStatusMessageLog(
                tutorial ? "Starting tutorial..." : loadSave ? "Continuing saved run..." : "Starting new run...");

            foreach (var kv in _selections)
            {
                if (ScavPlayer.TryGetPlayerFromClientId(kv.Key, out ScavPlayer plr) && plr != null)
                {
                    byte ch = (byte)CharacterSpawn.ClampChar(kv.Value);
                    plr.selectedCharacter = ch;
                    if (plr.IsLocal) PreRunScript.characterSelected = ch;
                    if (plr.body != null)
                    {
                        NetBody nb = plr.netBody;
                        if (nb != null && nb.syncBody != null)
                            CharacterSpawn.ApplySelectedToSyncBody(nb.syncBody, plr);
                        CharacterSpawn.ServerRebuildBodyIfSpeciesMismatch(plr);
                    }
                }
            }

            // Tutorial, continued save and new run each set the save flags differently before
            // loading their world.
            if (tutorial)
            {
                SaveSystem.loadedRun = false;
                SavesystemPatch.PendingLoadMpSave = false;
                WorldMP.LoadVanillaTutorialWorld(true);
            }
            else if (loadSave)
            {
                SaveSystem.loadedRun = true;
                SavesystemPatch.PendingLoadMpSave = true;
                WorldMP.LoadVanillaGeneratedWorld(true);
            }
            else
            {
                SaveSystem.loadedRun = false;
                SavesystemPatch.PendingLoadMpSave = false;
                // A new run deletes the multiplayer save and takes the menu's run settings before
                // generating.
                SavesystemPatch.DeleteMPSave();
                if (PreRunScript.instance != null)
                    WorldGeneration.runSettings = PreRunScript.instance.runSettings;
                WorldMP.LoadVanillaGeneratedWorld(false);
            }

            _selections.Clear();
            LocalConfirmed = false;
            ReadyCount = 0;
            MaxCount = 0;
            _pendingLoadSave = false;
            _pendingTutorial = false;
            _speciesLocked = false;
        }

        /// <summary>
        /// Makes the menu cover transparent and click-through, and clears `startedLoading` by
        /// reflection. Any failure there is ignored.
        /// </summary>
        private static void ReleaseMenuDim()
        {
            WorldMP.ReleaseTitleFade();
            PreRunScript prs = PreRunScript.instance;
            if (prs == null) return;
            if (prs.cover != null)
            {
                Color c = prs.cover.color;
                c.a = 0f;
                prs.cover.color = c;
                prs.cover.raycastTarget = false;
            }
            try { Traverse.Create(prs).Field("startedLoading").SetValue(false); }
            catch { }
        }

        /// <summary>
        /// Sends progress (-1, 0) to every client except the host; the clients reset on the
        /// negative count.
        /// </summary>
        private static void BroadcastAbort()
        {
            var w = Net.CreateWriter(NetmsgId.CLIENT_CharSelectProgress);
            w.Put(-1); w.Put(0);
            Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, w, ServerMain.AllClientIdsExceptHost);
        }

        private static void BroadcastWaitBegin()
        {
            foreach (ScavPlayer plr in ScavPlayer.AllPlayers)
            {
                if (plr == null || plr.IsHost) continue;
                SendWaitBeginTo(plr);
            }
        }

        /// <summary>
        /// Payload: ready count, max count, species int, lock bool. In a load gate with a readable
        /// save, the saved species is sent locked and also set on the host's copy of the player.
        /// </summary>
        private static void SendWaitBeginTo(ScavPlayer plr)
        {
            if (plr == null) return;
            byte savedChr = 0;
            bool locked = _pendingLoadSave && TryReadSavedCharacter(plr, out savedChr);
            int chr = locked ? savedChr : plr.selectedCharacter;
            if (locked) plr.selectedCharacter = savedChr;
            var w = Net.CreateWriter(NetmsgId.CLIENT_CharSelectWait);
            w.Put(ReadyCount);
            w.Put(MaxCount);
            w.Put(chr);
            w.Put(locked);
            Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, w, new knetid[] { plr.playerId });
        }

        /// <summary>
        /// Also refreshes the host's own button label, since the host receives no progress message.
        /// </summary>
        private static void BroadcastProgress()
        {
            var w = Net.CreateWriter(NetmsgId.CLIENT_CharSelectProgress);
            w.Put(ReadyCount); w.Put(MaxCount);
            Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, w, ServerMain.AllClientIdsExceptHost);
            ForceCharSelectReadyVisual(PreRunScript.instance);
        }

        /// <summary>
        /// Shows CharSelect over the run rules and hides the tutorial warning. Species browsing is
        /// disabled under a lock, and the ready label is applied.
        /// </summary>
        private static void ApplyLocalWaitUi()
        {
            PreRunScript prs = PreRunScript.instance;
            if (prs == null) return;
            EnsureUiHooks(prs);
            ShowCharSelectHideRunRules(prs);
            if (prs.tutorialWarning != null) prs.tutorialWarning.SetActive(false);
            SetCharBrowseInteractable(prs, !_speciesLocked);
            if (_speciesLocked) EnforceLockedSpecies();
            ForceCharSelectReadyVisual(prs);
        }

        /// <summary>
        /// Disabling turns every species button off. Enabling turns on index 0 always, and index i
        /// only when the PlayerPrefs key `wonchar` plus (i-1) is nonzero. For example, index 2
        /// needs `wonchar1`.
        /// </summary>
        private static void SetCharBrowseInteractable(PreRunScript prs, bool interactable)
        {
            if (prs == null || prs.charImages == null) return;
            for (int i = 0; i < prs.charImages.Count; i++)
            {
                if (prs.charImages[i] == null) continue;
                Button b = prs.charImages[i].GetComponent<Button>();
                if (b == null) continue;
                if (!interactable) b.interactable = false;
                else if (i == 0 || PlayerPrefs.GetInt("wonchar" + (i - 1)) != 0) b.interactable = true;
                else b.interactable = false;
            }
        }

        /// <summary>
        /// Depth-first preorder search that includes `parent` itself and returns the first match.
        /// </summary>
        private static Transform FindDeepChild(Transform parent, string name)
        {
            if (parent == null) return null;
            if (parent.name == name) return parent;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform found = FindDeepChild(parent.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Tries three ways in turn: walking up from each species image, stopping at the run
        /// settings screen; walking up from the name label; then a deep search of the run settings
        /// screen.
        /// </summary>
        private static Transform FindCharSelectRoot(PreRunScript prs)
        {
            if (prs == null) return null;

            if (prs.charImages != null)
            {
                for (int i = 0; i < prs.charImages.Count; i++)
                {
                    if (prs.charImages[i] == null) continue;
                    for (Transform t = prs.charImages[i].transform; t != null; t = t.parent)
                    {
                        if (t.name == "CharSelect") return t;
                        if (prs.runSettingsScreen != null && t == prs.runSettingsScreen.transform)
                            break;
                    }
                }
            }

            if (prs.charSelectName != null)
            {
                for (Transform t = prs.charSelectName.transform; t != null; t = t.parent)
                {
                    if (t.name == "CharSelect") return t;
                }
            }

            if (prs.runSettingsScreen != null)
                return FindDeepChild(prs.runSettingsScreen.transform, "CharSelect");

            return null;
        }

        private static void HideCharSelect()
        {
            PreRunScript prs = PreRunScript.instance;
            if (prs == null) return;
            Transform charSelect = FindCharSelectRoot(prs);
            if (charSelect != null) charSelect.gameObject.SetActive(false);
        }

        /// <summary>
        /// Notes when it activated the run settings screen itself, so `Reset` closes only that. It
        /// hides only active direct children named Presets, CustomSettings or SelectOutline,
        /// recording each once for restore.
        /// </summary>
        private static void ShowCharSelectHideRunRules(PreRunScript prs)
        {
            if (prs.runSettingsScreen != null)
            {
                if (!prs.runSettingsScreen.activeSelf) _openedRunSettings = true;
                prs.runSettingsScreen.SetActive(true);
            }

            Transform charSelect = FindCharSelectRoot(prs);
            if (charSelect != null)
            {
                charSelect.gameObject.SetActive(true);
                Transform bottom = FindDeepChild(charSelect, "Bottom");
                if (bottom != null) bottom.gameObject.SetActive(true);
            }

            if (prs.runSettingsScreen == null) return;
            Transform root = prs.runSettingsScreen.transform;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (child == null) continue;
                if (charSelect != null && child == charSelect) continue;
                string n = child.name;
                if (n != "Presets" && n != "CustomSettings" && n != "SelectOutline") continue;
                if (!child.gameObject.activeSelf) continue;
                child.gameObject.SetActive(false);
                if (!_hiddenRunRulePanels.Contains(child.gameObject))
                    _hiddenRunRulePanels.Add(child.gameObject);
            }
        }

        private static void RestoreRunRulePanels()
        {
            for (int i = 0; i < _hiddenRunRulePanels.Count; i++)
            {
                if (_hiddenRunRulePanels[i] != null)
                    _hiddenRunRulePanels[i].SetActive(true);
            }
            _hiddenRunRulePanels.Clear();
        }

        /// <summary>
        /// Uses the cached button, else repeats the `EnsureUiHooks` lookup that prefers
        /// `Bottom/Start`.
        /// </summary>
        private static Button FindCharSelectStartButton(PreRunScript prs)
        {
            if (_charSelectStart != null) return _charSelectStart;
            Transform charSelect = FindCharSelectRoot(prs);
            if (charSelect == null) return null;
            Transform bottom = FindDeepChild(charSelect, "Bottom");
            if (bottom != null)
            {
                Transform bottomStart = FindDeepChild(bottom, "Start");
                if (bottomStart != null) return bottomStart.GetComponent<Button>();
            }
            Transform start = FindDeepChild(charSelect, "Start");
            return start != null ? start.GetComponent<Button>() : null;
        }

        /// <summary>
        /// Forces the Start button and its parent active and clickable. It walks up to the run
        /// settings screen, enabling each CanvasGroup and raising a near-zero alpha to 1. Every
        /// label gets the ready text and stops taking raycasts, so clicks reach the button.
        /// </summary>
        private static void ForceCharSelectReadyVisual(PreRunScript prs)
        {
            if (prs == null) return;
            Button start = FindCharSelectStartButton(prs);
            if (start == null) return;

            if (!start.gameObject.activeSelf) start.gameObject.SetActive(true);
            if (start.transform.parent != null && !start.transform.parent.gameObject.activeSelf)
                start.transform.parent.gameObject.SetActive(true);

            // Recorded before the labels are overwritten, so the first call captures the original
            // text.
            RememberButton(start);
            start.enabled = true;
            start.interactable = true;

            for (Transform t = start.transform; t != null; t = t.parent)
            {
                CanvasGroup g = t.GetComponent<CanvasGroup>();
                if (g != null)
                {
                    g.interactable = true;
                    g.blocksRaycasts = true;
                    if (g.alpha < 0.01f) g.alpha = 1f;
                }
                if (prs.runSettingsScreen != null && t == prs.runSettingsScreen.transform) break;
            }

            string text = ReadyButtonText();
            TextMeshProUGUI[] labels = start.GetComponentsInChildren<TextMeshProUGUI>(true);
            for (int i = 0; i < labels.Length; i++)
            {
                if (labels[i] == null) continue;
                labels[i].text = text;
                labels[i].raycastTarget = false;
            }
        }

        /// <summary>
        /// Returns the button to its stock text and makes it clickable when no gate is open.
        /// </summary>
        private static void RestoreCharSelectStartStock(PreRunScript prs)
        {
            if (_readyButtons.Count > 0) RestoreReadyButtons();
            Button start = FindCharSelectStartButton(prs);
            if (start == null) return;
            start.enabled = true;
            start.interactable = true;
        }

        /// <summary>
        /// Each button is stored once, with the text of its first label; "Start" is used if it has
        /// none.
        /// </summary>
        private static void RememberButton(Button button)
        {
            if (button == null) return;
            for (int i = 0; i < _readyButtons.Count; i++)
                if (_readyButtons[i].button == button) return;
            TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>(true);
            _readyButtons.Add(new ReadyButton
            {
                button = button,
                label = label,
                originalText = label != null ? label.text : "Start"
            });
        }

        /// <summary>
        /// For example, 1 of 3 ready with the local player unconfirmed gives "Ready up [1/3]", and
        /// after confirming "Ready [2/3]".
        /// </summary>
        private static string ReadyButtonText()
        {
            if (LateJoinPicking)
                return LocalConfirmed ? "Joining..." : "Join";
            if (_pendingTutorial) return "Start";
            if (LocalConfirmed)
                return string.Format("Ready [{0}/{1}]", ReadyCount, MaxCount);
            return string.Format("Ready up [{0}/{1}]", ReadyCount, MaxCount);
        }

        /// <summary>
        /// Puts back the original labels, re-enables the buttons, and forgets them, so the next
        /// relabel captures fresh text.
        /// </summary>
        private static void RestoreReadyButtons()
        {
            for (int i = 0; i < _readyButtons.Count; i++)
            {
                ReadyButton rb = _readyButtons[i];
                if (rb.label != null && rb.originalText != null)
                    rb.label.text = rb.originalText;
                if (rb.button != null)
                {
                    rb.button.enabled = true;
                    rb.button.interactable = true;
                }
            }
            _readyButtons.Clear();
        }

        /// <summary>
        /// Accepts either bool plus int, or int alone, which counts as ready. The species is
        /// clamped to 0–255 before the byte cast. For a pending late joiner, only a ready pick
        /// completes the join, and an unready one is ignored.
        /// </summary>
        [ServerReceiver(NetmsgId.SERVER_CharSelect)]
        private static void Server_SelectChar(knetid clientId, NetDataReader reader)
        {
            bool ready = true;
            int chr;
            if (reader.AvailableBytes >= sizeof(bool) + sizeof(int))
            {
                reader.Get(out ready);
                reader.Get(out chr);
            }
            else
            {
                reader.Get(out chr);
            }
            byte b = (byte)Mathf.Clamp(chr, 0, 255);
            if (_pendingLateJoin.Contains(clientId))
            {
                if (ready) Server_CompleteLateJoin(clientId, b);
                return;
            }
            Server_SetReady(clientId, ready, b);
        }

        /// <summary>
        /// The species and lock fields are trailing and optional, read only if enough bytes remain;
        /// they default to 0 and false.
        /// </summary>
        [ClientReceiver(NetmsgId.CLIENT_CharSelectWait, true)]
        private static void Client_CharSelectWait(knetid _, NetDataReader reader)
        {
            reader.Get(out int ready);
            reader.Get(out int max);
            int chr = 0;
            if (reader.AvailableBytes >= sizeof(int)) reader.Get(out chr);
            bool locked = false;
            if (reader.AvailableBytes >= sizeof(bool)) reader.Get(out locked);
            Client_EnterWait(ready, max, chr, locked);
        }

        /// <summary>
        /// Carries the host's counts, or the -1 abort sentinel.
        /// </summary>
        [ClientReceiver(NetmsgId.CLIENT_CharSelectProgress, true)]
        private static void Client_CharSelectProgress(knetid _, NetDataReader reader)
        {
            reader.Get(out int ready); reader.Get(out int max);
            Client_UpdateProgress(ready, max);
        }

        /// <summary>
        /// The message has no payload; it only starts the local late-join pick.
        /// </summary>
        [ClientReceiver(NetmsgId.CLIENT_BeginLateJoinCharSelect, true)]
        private static void Client_LateJoinCharSelect(knetid _, NetDataReader reader)
        {
            Client_EnterLateJoinPick();
        }
    }
}
