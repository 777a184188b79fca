/*
 * Runs the multiplayer end-game: the local ending cutscenes (scientist shot and surgery escape,
 * chipped biopod lore, merc ending, ascent cutscene), host-side teleports and item spawns for the
 * surgery room, and host tracking of which players have received and finished an ending. Static
 * flags and id sets are shared by all of these coroutines and handlers, and most of them are
 * cleared by ResetLayerLocalState each time world generation finishes. Clients talk to the host
 * through named "CustomCommand" messages, whose handlers Init registers. The host records each
 * ending flag in NoteEnding, which calls TryReturnLobbyIfReady; once every counted player is done,
 * that broadcasts "lobby_return" and sends the host to the main menu.
 */
using System.Collections.Generic;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;
using CasualtiesTogetherUtils;

namespace Together
{
    /// <summary>
    /// Purely static: one set of flags per process, shared by the host handlers and the local
    /// coroutines. ResetLayerLocalState is the reset point after each world generation.
    /// </summary>
    public static class ConcurrentEndings
    {
        /// <summary>
        /// Set by ApplyScientistDeathVisuals and cleared per layer. It gates the host lobby return,
        /// BlockHostReturn, the self-destruct in ChippedBiopodDialogue and the loop in
        /// IgnoreEarlyBrainBiopod.
        /// </summary>
        public static bool ScientistDead;
        /// <summary>
        /// Set only at the end of MpMercEnding, after its rewards are granted.
        /// </summary>
        public static bool LocalMercResolved;
        /// <summary>
        /// One-shot guard so the local self-destruct path starts at most once per layer, whether it
        /// comes from OnScientistShotLocal or ChippedBiopodDialogue.
        /// </summary>
        public static bool LocalChipDetonateStarted;
        /// <summary>
        /// Stays true across a regeneration that lands on depth 11 again, because
        /// ResetLayerLocalState clears it only off that depth. This keeps the early grant from
        /// repeating.
        /// </summary>
        public static bool LocalWoncharGrantedForEndLab;
        public static bool ApplyingScientistShot;
        /// <summary>
        /// Set by LatchDeadFinale. While it is set, IgnoreEarlyBrainBiopod will not switch
        /// cutsceneActive back off.
        /// </summary>
        public static bool FinaleLatched;
        /// <summary>
        /// Set by LatchDeadFinale and EnterFinaleSpectator and cleared per layer. Nothing in this
        /// class reads it.
        /// </summary>
        public static bool SuppressDeathScreen;
        public static bool KeepSpectating;
        /// <summary>
        /// Raised just before EndSequence runs in the chipped lore coroutines. It is cleared per
        /// layer.
        /// </summary>
        public static bool AllowChippedReceipt;
        /// <summary>
        /// Read here only by BlockHostReturn, as one sign that an ending is under way.
        /// </summary>
        public static bool EndingCardVisible;
        /// <summary>
        /// Host-side: set when any player reports the "escape" flag. It lets the lobby return
        /// proceed even if ScientistDead is false.
        /// </summary>
        private static bool _unchippedEscapeFinished;
        /// <summary>
        /// Host-side one-shot guard, so "lobby_return" is sent only once per layer.
        /// </summary>
        private static bool _lobbyReturnStarted;
        /// <summary>
        /// Host-side ids of players whose ascent cutscene has ended. Ids are added only while the
        /// world is at depth 10.
        /// </summary>
        private static readonly HashSet<knetid> _ascentDone = new HashSet<knetid>();
        /// <summary>
        /// Host-side ids that reported any ending flag. "recv" adds only here, while "done" and
        /// "escape" add here and to _cutsceneFinished.
        /// </summary>
        private static readonly HashSet<knetid> _endingReceived = new HashSet<knetid>();
        /// <summary>
        /// Host-side ids that reported "done" or "escape".
        /// </summary>
        private static readonly HashSet<knetid> _cutsceneFinished = new HashSet<knetid>();
        /// <summary>
        /// World-space anchor for proximity checks. Within 10 units it triggers the surgery
        /// teleport, and the "surgery_bags" handler accepts requests within 16.
        /// </summary>
        private static readonly Vector2 SurgeryEntrance = new Vector2(250f, 234f);
        /// <summary>
        /// Teleport target. A body within 4 units counts as arrived, within 6 counts as near the
        /// door, and within 12 is accepted by "surgery_bags".
        /// </summary>
        private static readonly Vector2 SurgeryRoom = new Vector2(287f, 243f);
        /// <summary>
        /// Host one-shot, so Server_TryStartAscentCutscene broadcasts "ascent_go" once per layer.
        /// </summary>
        private static bool _ascentCutsceneStarted;
        /// <summary>
        /// Client throttle in unscaled time. It is the earliest moment the next "surgery_tp"
        /// request may be sent.
        /// </summary>
        private static float _surgeryTpNext;
        /// <summary>
        /// Host one-shot, so each layer spawns the extra anesthetic bags once, whichever of the
        /// host coroutine or a client request comes first.
        /// </summary>
        private static bool _anestheticBagsSpawned;

        public const float SurgeryAnestheticMlRequired = 1f;
        /// <summary>Must stay in the abdomen this long before the heart step (vanilla 6s, same for everyone once unlocked).</summary>
        public static float SurgeryAnestheticDurationRequired => 6f;

        /// <summary>
        /// Prefers the networked local player's chip state. It falls back to the utility check only
        /// when no local ScavPlayer exists.
        /// </summary>
        public static bool IsLocalUnchipped()
        {
            if (ScavPlayer.LocalPlayer != null)
                return ScavPlayer.LocalPlayer.IsUnchipped();
            return CasualtiesTogetherUtils.Util.IsUnchipped();
        }

        /// <summary>
        /// False when there is no camera or camera body. Otherwise it reports whether the body
        /// holds an item with id "mercscarf".
        /// </summary>
        public static bool LocalHasMercScarf()
        {
            var body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            return body != null && body.FindByIdThorough("mercscarf", out _);
        }

        /// <summary>
        /// Character id comes from the live body's charType, or else from the local player's
        /// selectedCharacter, passed through ClampChar either way. Example: charType 2 writes
        /// PlayerPrefs "wonchar2" = 1 and tries achievement "CHARWIN2".
        /// </summary>
        public static void GrantWoncharForLocalCharacter()
        {
            int charId = -1;
            var body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (body != null)
                charId = CharacterSpawn.ClampChar(body.charType);
            else if (ScavPlayer.LocalPlayer != null)
                charId = CharacterSpawn.ClampChar(ScavPlayer.LocalPlayer.selectedCharacter);
            // Covers both "no body and no local player", where -1 is kept, and a negative result
            // from ClampChar.
            if (charId < 0)
                return;

            PlayerPrefs.SetInt("wonchar" + charId, 1);
            SteamManager.TryUnlockAchievement("CHARWIN" + charId, false);
        }

        /// <summary>
        /// No-op offline. The host pushes CLIENT_EndingCredit to every client but itself, while a
        /// client sends SERVER_EndingCredit to the host. Both carry a single true.
        /// </summary>
        public static void AnnounceEndingCredit()
        {
            if (!Net.IsRunning)
                return;
            if (Net.IsServer)
                SendEndingCredit(ServerMain.AllClientIdsExceptHost);
            else
            {
                var w = Net.CreateWriter(NetmsgId.SERVER_EndingCredit);
                w.Put(true);
                Net.Client_Send(DeliveryMethod.ReliableOrdered, w);
            }
        }

        public static void SendEndingCredit(IReadOnlyList<knetid> who)
        {
            // A null or empty recipient list sends nothing.
            if (who == null || who.Count == 0)
                return;
            var w = Net.CreateWriter(NetmsgId.CLIENT_EndingCredit);
            w.Put(true);
            Net.Server_SendToClientsVeryReliable(w, who);
        }

        /// <summary>
        /// Runs after every world generation, right after ResetLayerLocalState. It grants the win
        /// once, in multiplayer, on depth 11, for a chipped local player; unchipped players are
        /// skipped here.
        /// </summary>
        public static void TryGrantEndLabWoncharEarly()
        {
            if (!Net.IsRunning || LocalWoncharGrantedForEndLab)
                return;
            if (WorldGeneration.world == null || WorldGeneration.world.biomeDepth != 11)
                return;
            if (IsLocalUnchipped())
                return;

            // The flag is raised before granting, so a repeat call on the same layer returns at
            // the first guard.
            LocalWoncharGrantedForEndLab = true;
            GrantWoncharForLocalCharacter();
            FindTheBugInator.Mark("endlab-wonchar-early");

        }
        /// <summary>
        /// Must run before TryGrantEndLabWoncharEarly in the worldgen handler. Otherwise the kept
        /// LocalWoncharGrantedForEndLab would be read before the depth check decides whether to
        /// clear it.
        /// </summary>
        public static void ResetLayerLocalState()
        {
            ScientistDead = false;
            LocalMercResolved = false;
            LocalChipDetonateStarted = false;
            FinaleLatched = false;
            SuppressDeathScreen = false;
            KeepSpectating = false;
            AllowChippedReceipt = false;
            EndingCardVisible = false;
            _endingReceived.Clear();
            _cutsceneFinished.Clear();
            _unchippedEscapeFinished = false;
            _lobbyReturnStarted = false;
            // Resets the companion modules' per-layer state together with this class's, so no
            // surgery or gate state outlives the layer.
            MacroFleshRebuilderMp.ResetLayer();
            BlueHeartMp.ResetCargoEnsureState();
            ScientistGate.Reset();
            _ascentDone.Clear();
            _ascentCutsceneStarted = false;
            _surgeryTpNext = 0f;
            _anestheticBagsSpawned = false;
            // LocalWoncharGrantedForEndLab survives only while the new world is still depth 11.
            // Every other flag above is cleared unconditionally.
            if (WorldGeneration.world == null || WorldGeneration.world.biomeDepth != 11)
                LocalWoncharGrantedForEndLab = false;
        }
        /// <summary>
        /// Can run more than once for the same lab. OnScientistShotLocal reads ScientistDead and
        /// doingEscape before calling it, because this method sets both.
        /// </summary>
        public static void ApplyScientistDeathVisuals(EndLabScript lab)
        {
            if (lab == null)
                return;

            ScientistDead = true;

            // The scientist's running sequence is stopped before the shot animation plays, so that
            // sequence cannot keep driving the scientist afterwards.
            if (lab.scientistCoroutine != null)
            {
                lab.StopCoroutine(lab.scientistCoroutine);
                lab.scientistCoroutine = null;
            }

            if (lab.thoughtUi != null)
                lab.thoughtUi.text = "";

            // doingEscape is later read by OnScientistShotLocal to detect a repeat call, and by
            // DelayedChipDetonate to choose its lore key.
            lab.doingEscape = true;

            if (lab.scientistAnim != null)
            {
                lab.scientistAnim.enabled = true;
                lab.scientistAnim.Play("ScientistShot");
                // The collider is turned off so the shot scientist no longer collides with
                // anything.
                var sciCol = lab.scientistAnim.GetComponent<Collider2D>();
                if (sciCol != null)
                    sciCol.enabled = false;
                Utils.Create("HumanBlood", lab.scientistAnim.transform.position, 0f);
            }

            if (lab.scientistTalker != null)
                lab.scientistTalker.Skip();

            // Played at Vector2.zero rather than at the scientist's position.
            Sound.Play("cut5", Vector2.zero);

            // Only the unchipped survivor gets control restored here.
            if (IsLocalUnchipped())
            {
                var cam = PlayerCamera.main;
                if (cam != null)
                {
                    // Unlocks item use and movement and ends the cutscene flags. This is the state
                    // MpEscapeToSurgery expects when it starts.
                    cam.blockItemUsage = false;
                    if (cam.body != null)
                    {
                        cam.body.forceWalk = false;
                        cam.body.forceNoMovement = false;
                    }
                }
                if (WorldGeneration.world != null)
                    WorldGeneration.world.cutsceneActive = false;
                SharedMain.IsInCutscene = false;
            }

            // Drops any cutscene volume reduction, stops the current song and starts the escape
            // music coroutine.
            if (MusicManager.main != null)
            {
                MusicManager.main.cutsceneVolMult = 1f;
                MusicManager.main.StopSong();
                MusicManager.main.StartCoroutine(MusicManager.main.EscapeMusic());
            }

            EndingCarry.DropIllegal();
        }

        /// <summary>
        /// Only networked bodies qualify. A player-owned NetBody uses its player's chip state, and
        /// any other NetBody uses its own unchipped field.
        /// </summary>
        private static bool SurgeryDoorPulls(Body body)
        {
            if (body == null || !body.TryGetNetBody(out var nb) || nb == null)
                return false;
            if (nb.plr != null)
                return nb.plr.IsUnchipped();
            return nb.unchipped;
        }

        /// <summary>Host-authoritative: move a NetBody to the surgery lab.</summary>
        public static void HostTeleportIntoSurgery(Body body)
        {
            // Host only. It moves only living bodies that SurgeryDoorPulls accepts.
            if (!Net.IsServer || body == null || !body.alive || !SurgeryDoorPulls(body))
                return;
            // The 4-unit radius matches the client loop in MpEscapeToSurgery, so an arrived body
            // is neither moved again nor asked for again.
            if (Vector2.Distance(body.transform.position, SurgeryRoom) < 4f)
                return;

            // Networked bodies are repositioned through the NetBody and their state is re-sent to
            // clients. A body without one has only its transform moved.
            if (body.TryGetNetBody(out var nb))
            {
                nb.SetBodyPosition(SurgeryRoom);
                body.SetVelocity(Vector2.zero);
                nb.Server_RemindPlayersCurrentState(true);
            }
            else
            {
                body.transform.position = SurgeryRoom;
                body.SetVelocity(Vector2.zero);
            }

            // When the moved body is the host's own, the camera is snapped to it so the view jumps
            // with the teleport.
            if (PlayerCamera.main != null && PlayerCamera.main.body == body)
                PlayerCamera.main.transform.position = body.transform.position;

            FindTheBugInator.Mark("surgery-tp");
        }

        /// <summary>
        /// Repeated calls move only bodies still outside the 4-unit radius, because each body is
        /// filtered in HostTeleportIntoSurgery.
        /// </summary>
        public static void HostTeleportAllIntoSurgery()
        {
            if (!Net.IsServer)
                return;
            foreach (KeyValuePair<Body, ScavPlayer> kv in ScavPlayer.BodyToPlayerDict)
                HostTeleportIntoSurgery(kv.Key);
            FindTheBugInator.Mark("surgery-tp-all");
        }

        /// <summary>
        /// Checks every living tracked body, then the local camera body in case it is not in
        /// BodyToPlayerDict. Example: a body at (255, 234) is 5 units from SurgeryEntrance, so this
        /// returns true.
        /// </summary>
        private static bool AnyPlayerNearSurgeryDoor()
        {
            foreach (KeyValuePair<Body, ScavPlayer> kv in ScavPlayer.BodyToPlayerDict)
            {
                Body b = kv.Key;
                if (b == null || !b.alive)
                    continue;
                Vector2 p = b.transform.position;
                if (Vector2.Distance(p, SurgeryEntrance) < 10f ||
                    Vector2.Distance(p, SurgeryRoom) < 6f)
                    return true;
            }
            Body local = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (local == null || !local.alive)
                return false;
            Vector2 lp = local.transform.position;
            return Vector2.Distance(lp, SurgeryEntrance) < 10f ||
                   Vector2.Distance(lp, SurgeryRoom) < 6f;
        }

        /// <summary>
        /// The body argument is only null-checked. The host teleports everyone at once with no
        /// throttle, while a client sends at most one request per 0.75 s. Example: a request at
        /// 10.0 blocks further ones until 10.75.
        /// </summary>
        private static void RequestSurgeryTeleport(Body body)
        {
            if (body == null)
                return;
            if (Net.IsServer)
            {
                HostTeleportAllIntoSurgery();
                return;
            }
            if (Time.unscaledTime < _surgeryTpNext)
                return;
            _surgeryTpNext = Time.unscaledTime + 0.75f;
            // Handled by the host's "surgery_tp" entry in Init, which only acts on depth 11 for a
            // living sender.
            var w = Multiplayer.CreateNamedWriter("CustomCommand");
            w.Put("surgery_tp", 0);
            Net.Client_Send(DeliveryMethod.ReliableOrdered, w);
        }

        /// <summary>
        /// Spawns one bag per entry in BodyToPlayerDict, at least one, each cloned from the lab
        /// injector. They are spread on a circle of radius 0.85 around it, offset by half a step.
        /// </summary>
        public static void HostSpawnExtraAnestheticBags(EndLabScript lab)
        {
            if (!Net.IsServer || lab == null || lab.injector == null)
                return;
            if (_anestheticBagsSpawned)
                return;
            _anestheticBagsSpawned = true;

            int players = ScavPlayer.BodyToPlayerDict.Count;
            if (players < 1)
                players = 1;

            var template = lab.injector.gameObject;
            Vector3 basePos = template.transform.position;
            Quaternion baseRot = template.transform.rotation;

            for (int i = 0; i < players; i++)
            {
                // Example with 2 players: the step is π, so the angles are 0.5π and 1.5π, giving
                // offsets (0, 0.85) and (0, -0.85), directly above and below the injector.
                float ang = (i + 0.5f) * (Mathf.PI * 2f / players);
                Vector3 pos = basePos + new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f) * 0.85f;
                var go = UnityEngine.Object.Instantiate(template, pos, baseRot);
                // The clone carries the template's sync trackers. DestroyImmediate removes them
                // now rather than at end of frame, so they are gone before SafeNewGO registers the
                // clone below.
                foreach (var t in go.GetComponentsInChildren<SyncInfoGameObjectTracker>(true))
                    UnityEngine.Object.DestroyImmediate(t);
                var old = go.GetComponent<FreshItemDrop>();
                if (old != null)
                    UnityEngine.Object.Destroy(old);
                var water = go.GetComponent<WaterContainerItem>();
                if (water != null)
                {
                    // Whatever the template held is drained, then the clone is filled with
                    // "localanesthetic" only.
                    water.DrainAll();
                    water.AddLiquid("localanesthetic", 347f);
                }
                // The copied FreshItemDrop is replaced by a new one with forceOn set.
                var fresh = go.AddComponent<FreshItemDrop>();
                fresh.forceOn = true;
                NetObjectRegistry.SafeNewGO(go);
            }

            FindTheBugInator.Mark("surgery-anes-bags", players.ToString());
        }

        /// <summary>
        /// Needs 6 s (SurgeryAnestheticDurationRequired). It checks "localanestheticDownTorso" on
        /// the global CoUtils instance, then the same key on the body's CoUtils, then
        /// "localanesthetic" plus the name of limbs[2]. The first duration at or above 6 wins.
        /// </summary>
        public static bool HasEnoughAbdomenAnesthetic()
        {
            float need = SurgeryAnestheticDurationRequired;
            CoUtils co = CoUtils.instance;
            if (co != null && co.DurationOf("localanestheticDownTorso") >= need)
                return true;
            Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (body == null)
                return false;
            CoUtils cu = body.GetComponent<CoUtils>();
            if (cu == null)
                return false;
            if (cu.DurationOf("localanestheticDownTorso") >= need)
                return true;
            // The limb key is tried only when at least three limbs exist and the third one is set.
            if (body.limbs != null && body.limbs.Length > 2 && body.limbs[2] != null)
            {
                string tag = "localanesthetic" + body.limbs[2].name;
                if (cu.DurationOf(tag) >= need)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Started by OnScientistShotLocal for a living unchipped local player. It steps through
        /// the surgery prompts "cargosurgery1" to "cargosurgery6", each shown once the previous
        /// wait is met, and finally starts the world's escape ending.
        /// </summary>
        public static System.Collections.IEnumerator MpEscapeToSurgery(EndLabScript lab)
        {
            yield return new WaitForSeconds(5f);

            if (lab.announcer != null)
                lab.announcer.Talk(Locale.GetOther("escapealert"), null, false, false);

            // Any one player reaching the door releases every waiting client, so the group is
            // pulled in together.
            yield return new WaitUntil(() => AnyPlayerNearSurgeryDoor());

            if (GlobalDark.main != null)
            {
                GlobalDark.main.Darken();
                yield return new WaitUntil(() => !GlobalDark.main.IsDarkening());
            }

            // Re-requests a teleport every 0.75 s of scaled time until the local body is within 4
            // units of SurgeryRoom. The body is re-read each frame because the camera's body can
            // change.
            Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            float tpWaited = 0f;
            while (body != null && Vector2.Distance(body.transform.position, SurgeryRoom) > 4f)
            {
                if (tpWaited <= 0f)
                {
                    RequestSurgeryTeleport(body);
                    tpWaited = 0.75f;
                }
                tpWaited -= Time.deltaTime;
                yield return null;
                body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            }

            // Leaving the loop without a body, or with the lab gone, ends the coroutine before the
            // surgery starts.
            if (body == null || lab == null)
                yield break;

            if (PlayerCamera.main != null)
                PlayerCamera.main.transform.position = body.transform.position;

            if (lab.endGuardSpawner != null)
                lab.endGuardSpawner.openProgress = 1.45f;
            Sound.Play("endlabDoor", body.transform.position);
            // doTimer stays on from here until the minigame closes, when it is set back to false.
            lab.doTimer = true;

            if (MusicManager.main != null)
            {
                MusicManager.main.cutsceneVolMult = 1f;
                MusicManager.main.specialLoop = true;
                MusicManager.main.PlaySong(lab.end1);
            }

            // The injector is forced fresh for everyone. The host spawns the extra bags itself,
            // and a client asks through "surgery_bags", which the host honours only for a living
            // unchipped sender near the room on depth 11.
            if (lab.injector != null)
            {
                var fresh = lab.injector.GetComponent<FreshItemDrop>();
                if (fresh == null)
                    fresh = lab.injector.gameObject.AddComponent<FreshItemDrop>();
                fresh.forceOn = true;
                if (Net.IsServer)
                    HostSpawnExtraAnestheticBags(lab);
                else
                {
                    var w = Multiplayer.CreateNamedWriter("CustomCommand");
                    w.Put("surgery_bags", 0);
                    Net.Client_Send(DeliveryMethod.ReliableOrdered, w);
                }
            }

            if (lab.thoughtUi != null)
                lab.thoughtUi.text = Locale.GetOther("cargosurgery1");

            // canStartSurgery is raised only after the anesthetic check passes, so the minigame
            // cannot begin earlier.
            yield return new WaitUntil(() => HasEnoughAbdomenAnesthetic());
            if (lab.thoughtUi != null)
                lab.thoughtUi.text = Locale.GetOther("cargosurgery2");

            lab.canStartSurgery = true;

            // MinigameBase.main is read here without a null check, unlike the later wait.
            yield return new WaitUntil(() => MinigameBase.main.currentMinigame != null &&
                MinigameBase.main.currentMinigame is CargoMinigame);
            if (lab.thoughtUi != null)
                lab.thoughtUi.text = Locale.GetOther("cargosurgery3");

            // The minigame is captured once. The next wait ends either at its stage 1 or when the
            // local body has already lost its cargo.
            CargoMinigame minigame = MinigameBase.main.currentMinigame as CargoMinigame;
            yield return new WaitUntil(() =>
            {
                Body b = PlayerCamera.main != null ? PlayerCamera.main.body : null;
                return (minigame != null && minigame.stage == 1) || (b != null && !b.hasCargo);
            });
            if (lab.thoughtUi != null)
                lab.thoughtUi.text = Locale.GetOther("cargosurgery4");

            yield return new WaitUntil(() =>
            {
                Body b = PlayerCamera.main != null ? PlayerCamera.main.body : null;
                return b != null && !b.hasCargo;
            });
            if (lab.thoughtUi != null)
                lab.thoughtUi.text = Locale.GetOther("cargosurgery5");

            if (lab.removedHeart != null)
                lab.removedHeart.SetActive(true);

            // The currentMinigame test uses Unity's object truthiness, so a destroyed minigame
            // counts as closed.
            yield return new WaitUntil(() =>
                MinigameBase.main == null || !MinigameBase.main.currentMinigame);
            if (lab.thoughtUi != null)
                lab.thoughtUi.text = Locale.GetOther("cargosurgery6");

            if (MusicManager.main != null)
                MusicManager.main.PlaySong(lab.end2);

            // The surgical device is made usable only if this lab has one.
            if (lab.surgicalDevice != null)
                MacroFleshRebuilderMp.EnsureSurgicalDeviceUsable();
            lab.doTimer = false;

            // The remaining steps are position thresholds: past x 353 the prompt clears, past x
            // 366 the body ragdolls, then y above 270 with x below 370 starts the ending.
            yield return new WaitUntil(() =>
            {
                Body b = PlayerCamera.main != null ? PlayerCamera.main.body : null;
                return b != null && b.transform.position.x > 353f;
            });

            if (lab.thoughtUi != null)
                lab.thoughtUi.text = "";

            // The body is re-read after each wait. If the camera has no body, the coroutine stops
            // without starting the escape ending.
            body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (body == null)
                yield break;

            // forceWalk holds the body to walking between the two x thresholds and is released
            // just before the ragdoll.
            body.forceWalk = true;
            yield return new WaitUntil(() =>
            {
                Body b = PlayerCamera.main != null ? PlayerCamera.main.body : null;
                return b != null && b.transform.position.x > 366f;
            });

            body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (body == null)
                yield break;

            body.forceWalk = false;
            body.Ragdoll();
            body.shock = 50f;
            body.Scream();

            // Removing the door joint comes with the robot hit sound and the forced ragdoll.
            if (lab.doorJoint != null)
                UnityEngine.Object.Destroy(lab.doorJoint);

            Sound.Play("robothit", body.transform.position);

            yield return new WaitUntil(() =>
            {
                Body b = PlayerCamera.main != null ? PlayerCamera.main.body : null;
                return b != null && b.transform.position.y > 270f &&
                       b.transform.position.x < 370f;
            });

            // The screen darkens, movement is frozen, and only then is the world's EscapeEnding
            // coroutine started.
            if (GlobalDark.main != null)
            {
                GlobalDark.main.Darken();
                yield return new WaitUntil(() => !GlobalDark.main.IsDarkening());
            }

            body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (body != null)
                body.forceNoMovement = true;

            if (WorldGeneration.world != null)
                WorldGeneration.world.StartCoroutine(WorldGeneration.world.EscapeEnding());
        }

        /// <summary>
        /// A repeat call re-applies the death visuals but skips the speech and ending routing,
        /// because alreadyDone is computed before ApplyScientistDeathVisuals sets both flags.
        /// </summary>
        public static void OnScientistShotLocal()
        {
            EndLabScript lab = EndLabScript.instance;
            if (lab == null)
                return;

            bool alreadyDone = ScientistDead && lab.doingEscape;
            ApplyScientistDeathVisuals(lab);
            FindTheBugInator.Mark("scientist-shot", alreadyDone ? "already" : "first");

            if (alreadyDone)
                return;

            Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (body != null)
            {
                body.forceWalk = false;
                body.talker.Talk(Locale.GetCharacter("labshoot"), null, false);
            }

            // Unchipped survivor: vanilla-style escape + scrub surgery cargo.
            if (IsLocalUnchipped())
            {
                // An unchipped survivor starts the surgery escape, unless one is already running.
                // An unchipped player who is dead reports "done" at once, so the host does not
                // wait on them.
                bool survives = body != null && body.alive;
                if (survives && lab.escapeCoroutine == null)
                    lab.escapeCoroutine = lab.StartCoroutine(MpEscapeToSurgery(lab));
                else if (!survives)
                    ReportEnding("done");
            }
            else if (!LocalChipDetonateStarted)
            {
                // Chipped players start the delayed detonation at most once per layer.
                LocalChipDetonateStarted = true;
                lab.StartCoroutine(DelayedChipDetonate());
            }

        }

        /// <summary>
        /// Sticky latch: keeps the finale cutscene state and death-screen suppression active
        /// through the scientist handoff and long biopod scrolls.
        /// </summary>
        public static void LatchDeadFinale()
        {
            // Every chipped and merc finale path calls this first.
            FinaleLatched = true;
            SuppressDeathScreen = true;
            FindTheBugInator.Mark("finale-latch");
            // cutsceneActive is forced on and, unlike in IgnoreEarlyBrainBiopod, never reverted
            // here.
            if (WorldGeneration.world != null)
                WorldGeneration.world.cutsceneActive = true;
        }

        /// <summary>
        /// Hides the end screen and enters spectator mode only if it is not already active, so
        /// repeat calls do not restart it.
        /// </summary>
        public static void EnterFinaleSpectator()
        {
            KeepSpectating = true;
            SuppressDeathScreen = true;
            FindTheBugInator.Mark("finale-spectate");
            if (PlayerCamera.main != null && PlayerCamera.main.endScreen != null)
                PlayerCamera.main.endScreen.gameObject.SetActive(false);
            if (!UIInGame.SpectatorModeActive)
                UIInGame.StartSpectatorMode();
        }

        /// <summary>
        /// Finishes on its first step. It fits any place that needs a finale coroutine that plays
        /// nothing.
        /// </summary>
        public static System.Collections.IEnumerator EmptyFinale()
        {
            yield break;
        }

        /// <summary>
        /// Reports "recv" only. Nothing in this coroutine reports "done".
        /// </summary>
        public static System.Collections.IEnumerator DeadPlayerLoreThenSpectate(string loreKey)
        {
            LatchDeadFinale();
            ReportEnding("recv");

            Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            // A living local body starts its self-destruct, and the coroutine waits up to 8 s of
            // unscaled time for death. Example: death after 3 s ends the wait at 3 s, and survival
            // ends it at 8 s.
            if (body != null && body.alive && PlayerCamera.main != null)
            {
                PlayerCamera.main.StartSelfDestruct();
                float wait = 8f;
                while (wait > 0f && body.alive)
                {
                    wait -= Time.unscaledDeltaTime;
                    yield return null;
                }
            }

            if (PlayerCamera.main != null && PlayerCamera.main.endScreen != null)
                PlayerCamera.main.endScreen.gameObject.SetActive(false);

            if (WorldGeneration.world != null)
                WorldGeneration.world.cutsceneActive = true;
            SharedMain.IsInCutscene = true;

            // dontClose keeps the lore text from closing on item use. The wait resumes once the
            // text no longer exists.
            ScrollableText.closeType = ScrollableText.TextCloseType.dontClose;
            ScrollableText.CreateText(Locale.GetOther(loreKey), true);
            yield return new WaitUntil(() => !ScrollableText.textExists);

            WorldGeneration world = WorldGeneration.world;
            // Index 7 is used only when the array has more than seven entries.
            if (world != null && world.cutsceneUnder != null &&
                world.cutsceneImages != null && world.cutsceneImages.Length > 7)
                world.cutsceneUnder.sprite = world.cutsceneImages[7];

            if (MusicManager.main != null)
            {
                MusicManager.main.PlaySong(Resources.Load<AudioClip>("Sounds/biopod"));
                MusicManager.main.specialLoop = false;
            }

            // Close-on-item-use is restored before EndSequence runs, so later text panels can be
            // dismissed normally.
            ScrollableText.closeType = ScrollableText.TextCloseType.itemUsed;
            PlayerCamera cam = PlayerCamera.main;
            if (cam != null)
            {
                // AllowChippedReceipt is raised just before EndSequence(1), and that sequence is
                // waited for in full before spectating.
                AllowChippedReceipt = true;
                yield return cam.StartCoroutine(cam.EndSequence(1));
            }

            if (!UIInGame.SpectatorModeActive)
                EnterFinaleSpectator();
        }

        /// <summary>
        /// Waits a random 1 to 5 s of real time, then plays the alternate lore. When started from
        /// OnScientistShotLocal, doingEscape was just set, so "biopodnotealt2" is chosen unless
        /// doingEscape is cleared during the delay.
        /// </summary>
        private static System.Collections.IEnumerator DelayedChipDetonate()
        {
            LatchDeadFinale();
            yield return new WaitForSecondsRealtime(UnityEngine.Random.Range(1f, 5f));

            string loreKey = "biopodnotealt";
            EndLabScript lab = EndLabScript.instance;
            if (lab != null && lab.doingEscape)
                loreKey = "biopodnotealt2";

            // Yielding the nested enumerator makes Unity run DeadPlayerLoreThenSpectate to
            // completion inside this coroutine.
            yield return DeadPlayerLoreThenSpectate(loreKey);
        }

        /// <summary>
        /// Similar to DeadPlayerLoreThenSpectate, but it does not wait for death. Self-destruct
        /// starts only if the scientist is already dead and no detonation has begun, and spectator
        /// mode follows only when ScientistDead is set.
        /// </summary>
        public static System.Collections.IEnumerator ChippedBiopodDialogue(string loreKey)
        {
            LatchDeadFinale();
            ReportEnding("recv");

            if (ScientistDead && !LocalChipDetonateStarted)
            {
                LocalChipDetonateStarted = true;
                Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
                if (body != null && body.alive && PlayerCamera.main != null)
                    PlayerCamera.main.StartSelfDestruct();
            }

            WorldGeneration world = WorldGeneration.world;
            if (world != null)
                world.cutsceneActive = true;
            SharedMain.IsInCutscene = true;

            ScrollableText.closeType = ScrollableText.TextCloseType.dontClose;
            ScrollableText.CreateText(Locale.GetOther(loreKey), true);
            yield return new WaitUntil(() => !ScrollableText.textExists);

            if (world != null && world.cutsceneUnder != null &&
                world.cutsceneImages != null && world.cutsceneImages.Length > 7)
                world.cutsceneUnder.sprite = world.cutsceneImages[7];

            if (MusicManager.main != null)
            {
                MusicManager.main.PlaySong(Resources.Load<AudioClip>("Sounds/biopod"));
                MusicManager.main.specialLoop = false;
            }

            ScrollableText.closeType = ScrollableText.TextCloseType.itemUsed;
            PlayerCamera cam = PlayerCamera.main;
            if (cam != null)
            {
                AllowChippedReceipt = true;
                yield return cam.StartCoroutine(cam.EndSequence(1));
            }

            if (ScientistDead && !UIInGame.SpectatorModeActive)
                EnterFinaleSpectator();
        }

        /// <summary>
        /// Holds cutsceneActive on while the local body has blood pressure below 10 and
        /// consciousness below 5, until the scientist dies. Example: 8 and 3 keeps looping, while 8
        /// and 6 breaks out.
        /// </summary>
        public static System.Collections.IEnumerator IgnoreEarlyBrainBiopod()
        {
            WorldGeneration world = WorldGeneration.world;
            if (world == null)
                yield break;

            bool changed = false;
            if (!world.cutsceneActive)
            {
                world.cutsceneActive = true;
                changed = true;
            }

            while (!ScientistDead)
            {
                Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
                if (!(body != null && body.bloodPressure < 10f && body.consciousness < 5f))
                    break;
                yield return null;
            }

            // The flag is reverted only if this coroutine turned it on and no finale has latched
            // since.
            if (changed && !ScientistDead && !FinaleLatched)
                world.cutsceneActive = false;
        }

        // --- Merc ending: MP + concurrent endings ---

        public static System.Collections.IEnumerator MpMercEnding(WorldGeneration world)
        {
            // Plays the merc ending locally: notes mercnote1 to mercnote3 with images, the
            // explosion, then rewards, self-destruct and spectating. It reports "recv" at the
            // start and "done" 5 s after the rewards.
            LatchDeadFinale();
            ReportEnding("recv");

            GlobalDark.main.Darken();
            yield return new WaitUntil(() => !GlobalDark.main.IsDarkening());

            // Time scale is reset to 1 so the scene plays at normal speed, whatever scaling was
            // set before.
            Time.timeScale = 1f;
            world.cutsceneActive = true;
            SharedMain.IsInCutscene = true;

            Body body = PlayerCamera.main.body;
            body.forceNoMovement = true;
            MusicManager.main.StopSong();

            ScrollableText.closeType = ScrollableText.TextCloseType.dontClose;
            ScrollableText.CreateText(Locale.GetOther("mercnote1"), true);
            yield return new WaitUntil(() => !ScrollableText.textExists);

            GlobalDark.main.SetSpeedMultiplier(0.1f);
            world.cutsceneUnder.gameObject.SetActive(true);
            world.cutsceneUnder.sprite = world.cutsceneImages[9];
            yield return new WaitForSecondsRealtime(3f);
            // The 3 s real-time delay runs first, so an attack press during it does not advance
            // the scene.
            yield return new WaitUntil(() => Input.GetKeyDown(KeyBinds.GetBind("attack")));

            GlobalDark.main.SetSpeedMultiplier(1f);
            GlobalDark.main.Darken();
            yield return new WaitUntil(() => !GlobalDark.main.IsDarkening());
            ScrollableText.CreateText(Locale.GetOther("mercnote2"), true);

            MusicManager.main.PlaySong(
                Resources.Load<AudioClip>("Sounds/music/endlabdrone"));
            MusicManager.main.specialLoop = true;
            world.cutsceneUnder.gameObject.SetActive(false);
            world.cutsceneOver.gameObject.SetActive(false);
            world.cutsceneUnder.sprite = world.cutsceneImages[11];

            // Continues when the note reaches its last panel, closes, or a darkening starts. Up to
            // 5 more unscaled seconds then pass while the text is still open.
            yield return new WaitUntil(() =>
                ScrollableText.onLastPanel || !ScrollableText.textExists ||
                GlobalDark.main.IsDarkening());
            MusicManager.main.StopSong();

            float timer = 5f;
            while (timer > 0f && ScrollableText.textExists && !GlobalDark.main.IsDarkening())
            {
                timer -= Time.unscaledDeltaTime;
                yield return null;
            }

            Sound.Play("heartsplosion", Vector2.zero);
            // Stay-dark keeps the screen black through the one-frame yield, the forced close and
            // the 4 s pause, and is released before mercnote3.
            GlobalDark.main.SetDarkAmount(1f);
            GlobalDark.main.SetStayDark(true);
            GlobalDark.main.Darken();
            yield return null;
            ScrollableText.ForceClose();
            yield return new WaitForSecondsRealtime(4f);
            GlobalDark.main.SetStayDark(false);
            ScrollableText.CreateText(Locale.GetOther("mercnote3"), true);
            yield return new WaitUntil(() => !ScrollableText.textExists);

            MusicManager.main.PlaySong(Resources.Load<AudioClip>("Sounds/biopod"));
            MusicManager.main.specialLoop = false;

            // Rewards are granted after the last note closes: the achievement, the per-character
            // win and the "didmerc" pref.
            SteamManager.TryUnlockAchievement("TOBECONTINUED", false);
            GrantWoncharForLocalCharacter();
            PlayerPrefs.SetInt("didmerc", 1);

            world.cutsceneActive = false;
            SharedMain.IsInCutscene = false;
            body.forceNoMovement = false;
            LocalMercResolved = true;

            if (PlayerCamera.main != null)
                PlayerCamera.main.StartSelfDestruct();

            yield return new WaitForSecondsRealtime(5f);
            ReportEnding("done");
            EnterFinaleSpectator();
        }

        /// <summary>
        /// Run on both the host and the clients through BeginAscentScroller. It plays the surface
        /// breach notes and images, then hands over to RequestAdvanceToEndLab so the host can
        /// regenerate once everyone is done.
        /// </summary>
        public static System.Collections.IEnumerator MpSurfaceBreachThenRequestLab(
            WorldGeneration world)
        {
            GlobalDark.main.Darken();
            yield return new WaitUntil(() => !GlobalDark.main.IsDarkening());

            Time.timeScale = 1f;
            world.cutsceneActive = true;
            SharedMain.IsInCutscene = true;

            // Right after the darkening the camera may not have a body yet, so the coroutine waits
            // for one before freezing it.
            yield return new WaitUntil(() =>
                PlayerCamera.main != null && PlayerCamera.main.body != null);

            Body body = PlayerCamera.main.body;
            body.forceNoMovement = true;

            ScrollableText.closeType = ScrollableText.TextCloseType.dontClose;
            ScrollableText.CreateText(Locale.GetOther("surfacebreachnote"), true);

            MusicManager.main.cutsceneVolMult = 1f;
            MusicManager.main.PlaySong(
                Resources.Load<AudioClip>("Sounds/music/surfacebreachA"));
            MusicManager.main.specialLoop = true;

            yield return new WaitUntil(() => !ScrollableText.textExists);

            GlobalDark.main.SetSpeedMultiplier(0.1f);
            MusicManager.main.PlaySong(
                Resources.Load<AudioClip>("Sounds/music/surfacebreachB"));
            MusicManager.main.specialLoop = false;

            world.cutsceneUnder.gameObject.SetActive(true);
            world.cutsceneUnder.sprite = world.cutsceneImages[6];
            world.cutsceneOver.gameObject.SetActive(true);
            // The overlay image is indexed by the body's charType.
            world.cutsceneOver.sprite = world.cutsceneImages[body.charType];

            yield return new WaitForSecondsRealtime(3f);
            yield return new WaitUntil(() => Input.GetKeyDown(KeyBinds.GetBind("attack")));

            GlobalDark.main.SetSpeedMultiplier(1f);
            GlobalDark.main.Darken();
            yield return new WaitUntil(() => !GlobalDark.main.IsDarkening());
            ScrollableText.CreateText(Locale.GetOther("labenternote"), true);

            world.cutsceneUnder.gameObject.SetActive(false);
            world.cutsceneOver.gameObject.SetActive(false);
            yield return new WaitUntil(() => !ScrollableText.textExists);

            MusicManager.main.StopSong();
            world.cutsceneActive = false;
            SharedMain.IsInCutscene = false;
            // Movement is released but walking stays forced, and the advance request follows.
            body.forceNoMovement = false;
            body.forceWalk = true;

            RequestAdvanceToEndLab();
        }

        /// <summary>
        /// Host only, once per layer, and only at depth 10 on a stable, existing world. The first
        /// living player standing at the layer exit starts the cutscene on the host and on every
        /// client through "ascent_go".
        /// </summary>
        public static void Server_TryStartAscentCutscene()
        {
            if (!Net.IsServer || _ascentCutsceneStarted)
                return;
            WorldGeneration w = WorldGeneration.world;
            if (w == null || w.biomeDepth != 10 || w.doingRegen || w.generatingWorld || !w.worldExists)
                return;

            bool anyOnExit = false;
            foreach (ScavPlayer plr in ScavPlayer.AllLivingPlayers)
            {
                if (plr == null || plr.body == null || !plr.body.alive)
                    continue;
                if (!FullgameWorldCompat.IsAtLayerExit(plr.body))
                    continue;
                anyOnExit = true;
                break;
            }
            if (!anyOnExit)
                return;

            _ascentCutsceneStarted = true;
            FindTheBugInator.Mark("ascent-go");
            BeginAscentScroller();

            var writer = Multiplayer.CreateNamedWriter("CustomCommand");
            writer.Put("ascent_go", 0);
            Net.Server_SendToClients(
                LiteNetLib.DeliveryMethod.ReliableOrdered,
                writer,
                ServerMain.AllClientIdsExceptHost);
        }

        /// <summary>
        /// Client-side only. A client whose own living body reaches the exit starts its cutscene
        /// without waiting for the host's broadcast.
        /// </summary>
        public static void TickLocalAscent()
        {
            if (!Net.IsRunning || Net.IsServer)
                return;
            if (!FullgameWorldCompat.IsAscentLayer())
                return;
            Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (body == null || !body.alive || !FullgameWorldCompat.IsAtLayerExit(body))
                return;
            BeginAscentScroller();
        }

        /// <summary>
        /// Uses Harmony's Traverse on the world's cutsceneCoroutine field. A non-null value means a
        /// cutscene is already running, and storing the new one blocks duplicate starts from
        /// "ascent_go" and TickLocalAscent.
        /// </summary>
        public static void BeginAscentScroller()
        {
            WorldGeneration world = WorldGeneration.world;
            if (world == null || world.biomeDepth != 10)
                return;
            Traverse trav = Traverse.Create(world);
            if (trav.Field("cutsceneCoroutine").GetValue<Coroutine>() != null)
                return;
            Coroutine c = world.StartCoroutine(MpSurfaceBreachThenRequestLab(world));
            trav.Field("cutsceneCoroutine").SetValue(c);
        }

        /// <summary>
        /// The host marks its own id and tries to advance. A client sends "endlab_ready", and the
        /// host handler marks that sender and tries the same way.
        /// </summary>
        public static void RequestAdvanceToEndLab()
        {
            if (!Net.IsRunning || WorldGeneration.world == null)
                return;
            if (Net.IsServer)
            {
                if (ScavPlayer.LocalPlayer != null)
                    MarkAscentDone(ScavPlayer.LocalPlayer.playerId);
                Server_TryAdvanceToEndLab();
            }
            else
            {
                var w = Multiplayer.CreateNamedWriter("CustomCommand");
                w.Put("endlab_ready", 0);
                Net.Client_Send(LiteNetLib.DeliveryMethod.ReliableOrdered, w);
            }
        }

        /// <summary>
        /// Ids are recorded only at depth 10, so a report arriving after the layer has changed is
        /// ignored.
        /// </summary>
        private static void MarkAscentDone(knetid playerId)
        {
            if (WorldGeneration.world == null || WorldGeneration.world.biomeDepth != 10)
                return;
            _ascentDone.Add(playerId);
        }

        /// <summary>
        /// True only when at least one living player exists and all of them are in _ascentDone.
        /// Dead players are ignored. Example: if A is done and B is alive but not, the result is
        /// false; once B dies, the next check returns true.
        /// </summary>
        private static bool AllLivingFinishedAscent()
        {
            bool any = false;
            foreach (ScavPlayer plr in ScavPlayer.AllLivingPlayers)
            {
                if (plr == null || plr.body == null || !plr.body.alive)
                    continue;
                any = true;
                if (!_ascentDone.Contains(plr.playerId))
                    return false;
            }
            return any;
        }

        public static void Server_TryAdvanceToEndLab()
        {
            if (!Net.IsServer || WorldGeneration.world == null)
                return;

            WorldGeneration world = WorldGeneration.world;
            if (world.biomeDepth != 10)
                return;
            // Skipped while a regeneration or generation is already under way, so two
            // regenerations are not stacked.
            if ((bool)Traverse.Create(world).Field("doingRegen").GetValue() || world.generatingWorld)
                return;
            if (!AllLivingFinishedAscent())
            {
                FindTheBugInator.Mark("endlab-wait-ascent");
                Multiplayer.DoMultiplayerStatusMessageLog(
                    "ConcurrentEndings: waiting for every living player to finish the ascent cutscene");
                return;
            }

            FindTheBugInator.Mark("endlab-advance");
            Multiplayer.DoMultiplayerStatusMessageLog("ConcurrentEndings: advancing Crimson Ascent → End Lab");
            // The layer transition is written to the checkpoint before regeneration starts.
            PlayerCheckpoint.WriteLayerTransition();
            world.StartCoroutine(world.RegenerateWorld(false));
        }

        // --- Cutscene-done tracking + host lobby return ---

        public static void ReportEnding(string which)
        {
            // Flags are "recv", "done" and "escape". The host records its own flag directly, while
            // a client sends "ending_flag <which>", which the host handler routes into NoteEnding.
            if (!Net.IsRunning || ScavPlayer.LocalPlayer == null)
                return;
            if (Net.IsServer)
                NoteEnding(ScavPlayer.LocalPlayer, which);
            else
            {
                NetDataWriter w = Multiplayer.CreateNamedWriter("CustomCommand");
                w.Put("ending_flag " + which, 0);
                Net.Client_Send(DeliveryMethod.ReliableOrdered, w);
            }
        }

        /// <summary>
        /// An unrecognised flag updates neither set but still re-checks the lobby return.
        /// </summary>
        private static void NoteEnding(ScavPlayer plr, string which)
        {
            if (!Net.IsServer || plr == null)
                return;
            FindTheBugInator.Mark("flag-" + which, "player=" + (plr.playerName ?? "?"));
            if (which == "recv")
                _endingReceived.Add(plr.playerId);
            else if (which == "done" || which == "escape")
            {
                _endingReceived.Add(plr.playerId);
                _cutsceneFinished.Add(plr.playerId);
                if (which == "escape")
                    _unchippedEscapeFinished = true;
            }
            TryReturnLobbyIfReady();
        }

        /// <summary>
        /// A player counts if they got or finished an ending, or if they are alive. A dead player
        /// with no flag never holds up the return.
        /// </summary>
        private static bool MustFinishEnding(ScavPlayer plr)
        {
            if (plr == null)
                return false;
            if (_endingReceived.Contains(plr.playerId) || _cutsceneFinished.Contains(plr.playerId))
                return true;
            return plr.body != null && plr.body.alive;
        }

        /// <summary>
        /// Needs at least one counted player. Example: of three players, one dead with no flag and
        /// two reporting "done", the result is true.
        /// </summary>
        public static bool AllCutscenesFinished()
        {
            bool any = false;
            foreach (ScavPlayer plr in ScavPlayer.AllPlayers)
            {
                if (!MustFinishEnding(plr))
                    continue;
                any = true;
                if (!_cutsceneFinished.Contains(plr.playerId))
                    return false;
            }
            return any;
        }

        /// <summary>
        /// Requires both sets for each counted player. "done" and "escape" fill both, so "recv"
        /// alone is never enough.
        /// </summary>
        private static bool AllEndingsReady()
        {
            bool any = false;
            foreach (ScavPlayer plr in ScavPlayer.AllPlayers)
            {
                if (!MustFinishEnding(plr))
                    continue;
                any = true;
                if (!_endingReceived.Contains(plr.playerId) || !_cutsceneFinished.Contains(plr.playerId))
                    return false;
            }
            return any;
        }

        /// <summary>Keeps the host from returning until every tracked player has finished their ending.</summary>
        public static bool BlockHostReturn()
        {
            if (!Net.IsRunning || !Net.IsServer)
                return false;
            // Before any ending activity, meaning the scientist is alive, no card is shown and
            // nobody has received an ending, the host is not held back.
            if (!ScientistDead && !EndingCardVisible && _endingReceived.Count == 0)
                return false;
            return !AllCutscenesFinished();
        }

        /// <summary>
        /// Runs after every noted flag. It needs the scientist dead or an escape reported, and
        /// every counted player ready, then fires once.
        /// </summary>
        public static void TryReturnLobbyIfReady()
        {
            if (!Net.IsServer || _lobbyReturnStarted || !Net.IsRunning)
                return;
            if (!ScientistDead && !_unchippedEscapeFinished)
                return;
            if (!AllEndingsReady())
                return;

            _lobbyReturnStarted = true;
            FindTheBugInator.Mark("lobby-return");
            var w = Multiplayer.CreateNamedWriter("CustomCommand");
            w.Put("lobby_return", 0);
            // Clients are told first, then the host itself leaves for the main menu.
            Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, w, ServerMain.AllClientIdsExceptHost);
            if (PlayerCamera.main != null)
                PlayerCamera.main.ToMainMenu();
        }

        [CTPostInit]
        private static void Init()
        {
            // Client handlers start the ascent cutscene or leave for the main menu on the host's
            // command.
            ClientMain.ClientCustomCommandsDict["ascent_go"] =
                delegate (string cmd, NetDataReader reader) { BeginAscentScroller(); };
            ClientMain.ClientCustomCommandsDict["lobby_return"] =
                delegate (string cmd, NetDataReader reader) { if (PlayerCamera.main != null) PlayerCamera.main.ToMainMenu(); };

            // Host handlers receive the sending ScavPlayer and the split arguments.
            ServerMain.ServerCustomCommandsDict["endlab_ready"] =
                delegate (ScavPlayer plr, string cmd, string[] args)
                {
                    if (plr != null)
                        MarkAscentDone(plr.playerId);
                    Server_TryAdvanceToEndLab();
                };
            // "cargo_off" and "blueheartremoved" both end in the same host acceptance of the
            // removed heart.
            ServerMain.ServerCustomCommandsDict["cargo_off"] =
                delegate (ScavPlayer plr, string cmd, string[] args)
                {
                    MacroFleshRebuilderMp.HostAcceptHeartRemoved(plr);
                };
            ServerMain.ServerCustomCommandsDict["blueheartremoved"] =
                delegate (ScavPlayer plr, string cmd, string[] args)
                {
                    MacroFleshRebuilderMp.HostAcceptHeartRemoved(plr);
                };
            // On clients, "blueheartremoved" grants the local escape.
            ClientMain.ClientCustomCommandsDict["blueheartremoved"] =
                delegate (string cmd, NetDataReader reader)
                {
                    MacroFleshRebuilderMp.GrantLocalEscape();
                };

            ServerMain.ServerCustomCommandsDict["ending_flag"] =
                delegate (ScavPlayer plr, string cmd, string[] args)
                {
                    // Example: a client sending "ending_flag escape" yields args[1] = "escape". A
                    // missing argument is treated as "done".
                    string which = args.Length > 1 ? args[1] : "done";
                    NoteEnding(plr, which);
                };
            ServerMain.ServerCustomCommandsDict["surgery_tp"] =
                delegate (ScavPlayer plr, string cmd, string[] args)
                {
                    // Any living sender on depth 11 triggers a teleport of every unchipped body,
                    // not just its own.
                    if (plr == null || plr.body == null || !plr.body.alive)
                        return;
                    if (WorldGeneration.world == null || WorldGeneration.world.biomeDepth != 11)
                        return;
                    HostTeleportAllIntoSurgery();
                };
            ServerMain.ServerCustomCommandsDict["surgery_bags"] =
                delegate (ScavPlayer plr, string cmd, string[] args)
                {
                    if (plr == null || plr.body == null || !plr.body.alive ||
                        !plr.IsUnchipped())
                        return;
                    if (WorldGeneration.world == null || WorldGeneration.world.biomeDepth != 11)
                        return;
                    // The request is dropped only when the sender is far from both points: more
                    // than 12 units from the room and more than 16 from the entrance.
                    if (Vector2.Distance(plr.body.transform.position, SurgeryRoom) > 12f &&
                        Vector2.Distance(plr.body.transform.position, SurgeryEntrance) > 16f)
                        return;
                    EndLabScript lab = EndLabScript.instance;
                    if (lab == null)
                        return;
                    HostSpawnExtraAnestheticBags(lab);
                };

            // After each world generation, the per-layer state is reset first, then the early win
            // grant is tried.
            WorldMP.OnWorldgenFinish += delegate
            {
                ResetLayerLocalState();
                TryGrantEndLabWoncharEarly();
            };
        }
    }
}
