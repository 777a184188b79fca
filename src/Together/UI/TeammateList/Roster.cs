/*
 * Keeps a paged on-screen list of the other players in a networked game and draws it with IMGUI
 * just left of the depth meter. Tick runs the logic. It reconciles slots against
 * ScavPlayer.ClientIdToPlayerDict using generation stamps, refreshes range for the shown page and
 * handles the collapse key, the shift-digit hotkeys and drag-over opening. It also advances a
 * paced job that reads one slot's body into cached strings over several calls. Draw uses only
 * those cached strings, moodle sprites and danger values, and it stores the row rectangles that
 * RightClick, Hotkeys and Drag later hit-test. Slot indices are shared by _slots, _index and
 * _byBody, so all three must stay in step.
 */
using System.Collections.Generic;
using System.Reflection;
using CasualtiesTogetherUtils;
using HarmonyLib;
using UnityEngine;

namespace Together.UI.TeammateList
{
    /// <summary>
    /// Slots are reused rather than removed, so a player's index stays fixed while they remain in
    /// the dictionary. That keeps their page and row digit fixed too.
    /// </summary>
    internal sealed class Roster
    {
        /// <summary>
        /// Rows per page. It is also the number of hit rects, the count of hotkey digits (1 to 4)
        /// and the modulus TrySlotDigit uses.
        /// </summary>
        private const int PageSize = 4;
        /// <summary>
        /// Seconds of unscaled time between the moments StepJob picks a new slot to read.
        /// </summary>
        private const float StepGap = 0.5f;
        /// <summary>
        /// Passed to bloodToLitersBody as the full-blood volume, and used as the 100 bound of
        /// several ReadDanger ramps.
        /// </summary>
        private const float FullBlood = 100f;
        /// <summary>
        /// Multiplier on the interaction distance that decides whether a row is drawn lit, when the
        /// rules use range.
        /// </summary>
        private const float RangeMult = 3f;
        private const string LostConnection = "Lost Connection";
        private const string ChipNotDetected = "Chip Not Detected";
        private const string Terminated = "TERMINATED";
        /// <summary>
        /// PlayerPrefs key holding 1 when the list is collapsed. It is read when the object is
        /// built and written on each toggle.
        /// </summary>
        private const string CollapsedPref = "Together_TeammateListCollapsed";

        /// <summary>
        /// Slots are cleared in place and never removed, so the list only grows. Entries at or past
        /// _high are empty.
        /// </summary>
        private readonly List<Slot> _slots = new List<Slot>(8);
        /// <summary>
        /// Maps each player to their slot index. Touch adds entries and DropStale removes them, in
        /// step with Slot.Player.
        /// </summary>
        private readonly Dictionary<ScavPlayer, int> _index = new Dictionary<ScavPlayer, int>(8);
        /// <summary>
        /// Maps each body to its slot index. BindBody maintains it so NoteYap can find a row from a
        /// talking body.
        /// </summary>
        private readonly Dictionary<Body, int> _byBody = new Dictionary<Body, int>(8);
        /// <summary>
        /// Row rectangles from the last repaint in GUI coordinates, indexed by row on the current
        /// page. A zero width marks a row that is not shown.
        /// </summary>
        private readonly Rect[] _hit = new Rect[PageSize];

        /// <summary>
        /// -1 never equals a dictionary count, so the first in-game Tick always reconciles.
        /// </summary>
        private int _rosterCount = -1;
        /// <summary>
        /// Unscaled time after which a reconcile runs even if the player count has not changed.
        /// </summary>
        private float _nextRoster;
        /// <summary>
        /// Generation stamp, bumped on each reconcile. Slots not stamped with the current value are
        /// dropped.
        /// </summary>
        private int _gen;
        /// <summary>
        /// One past the last occupied slot index. Zero means no teammates, which stops hotkeys,
        /// drag, the read job and drawing.
        /// </summary>
        private int _high;
        /// <summary>
        /// In-game state from the previous Tick, used to notice entry into a game.
        /// </summary>
        private bool _wasInGame;
        private int _page;
        /// <summary>
        /// Restored from PlayerPrefs, so the collapsed state survives restarts.
        /// </summary>
        private bool _collapsed = PlayerPrefs.GetInt(CollapsedPref, 0) != 0;

        /// <summary>
        /// Index where NextOccupied starts its next search.
        /// </summary>
        private int _rr;
        /// <summary>
        /// Next stage for _job. 0 means pick a slot; 1 to 4 are the read stages.
        /// </summary>
        private int _step;
        /// <summary>
        /// Slot being read across calls. It is taken and cleared at the start of each stage.
        /// </summary>
        private Slot _job;

        /// <summary>
        /// Drag compares the dragged item's instance id and target slot with these. Both reset when
        /// nothing is dragged.
        /// </summary>
        private int _dragItemId;
        private int _dragSlot = -1;
        private float _nextStep;
        /// <summary>
        /// Panel rectangle from the last Draw; it is default while hidden.
        /// </summary>
        private Rect _panel;

        /// <summary>
        /// 1x1 white texture. Tinted through GUI.color, it draws the row fills and the strike line.
        /// </summary>
        private Texture2D _px;
        /// <summary>
        /// Bordered row frame built by EnsureFrame, sized to _frameW by _frameH.
        /// </summary>
        private Texture2D _frame;
        private int _frameW;
        private int _frameH;
        /// <summary>
        /// Built by EnsureStyles. _styleH, _font and _fontSize record what they were built for.
        /// </summary>
        private GUIStyle _left, _right, _digit, _small, _smallRight;
        private int _styleH = -1;
        /// <summary>
        /// Cached "page/pages" text, rebuilt only when _pageLabelKey changes.
        /// </summary>
        private string _pageLabel = "";
        private int _pageLabelKey = -1;
        private Font _font;
        private int _fontSize = -1;
        /// <summary>
        /// Depth meter object whose RectTransform and parent Canvas MeterLeft caches.
        /// </summary>
        private GameObject _meterObj;
        private RectTransform _meterRt;
        private Canvas _meterCanvas;
        /// <summary>
        /// Reused buffer for GetWorldCorners.
        /// </summary>
        private Vector3[] _corners;

        // Resolved once: the mod's font, the talker's line and the player color.
        private static FieldInfo _gameFontField;
        /// <summary>
        /// Each Ready flag makes its reflection lookup run at most once, even when no field is
        /// found.
        /// </summary>
        private static bool _gameFontReady;
        private static FieldInfo _lineField;
        private static bool _lineReady;
        private static FieldInfo _colorField;
        private static bool _colorReady;

        // ---------------------------------------------------------------- clock

        public void Tick()
        {
            // Order matters. Reconciling first lets range refresh and the read job see current
            // slots, and the collapse toggle still works with no teammates.
            bool inGame = Multiplayer.IsNetworkActiveAndIsInGame();
            // The host is told once per entry into a game, on the false-to-true transition.
            if (inGame && !_wasInGame) TeammateListHost.NoteLayerReady();
            _wasInGame = inGame;
            if (!inGame) return;

            ReconcileIfChanged();
            RefreshPageRange();

            // Bind.Pressed is ignored while chat or console has focus, so typing does not toggle
            // the list. The new state is saved at once.
            if (!Typing() && Bind.Pressed())
            {
                _collapsed = !_collapsed;
                PlayerPrefs.SetInt(CollapsedPref, _collapsed ? 1 : 0);
                PlayerPrefs.Save();
            }
            if (_high == 0) return;

            // Hotkeys and drag pause in the trading menu and in cutscenes. Drag also needs the
            // panel shown, since it hit-tests the drawn rows. StepJob keeps running either way.
            if (!Covered())
            {
                if (!Typing()) Hotkeys();
                if (!_collapsed) Drag();
            }
            StepJob();
        }

        public void NoteTargetUnchipped(ScavPlayer plr, bool unchipped)
        {
            // Unknown or null players are ignored. The unsigned compare rejects negative and
            // too-large indices in one test.
            if (plr == null || !_index.TryGetValue(plr, out int i) || (uint)i >= (uint)_slots.Count) return;
            _slots[i].TargetUnchipped = unchipped;
        }

        /// <summary>
        /// Refreshes the viewer's own chip state first, then re-reads each occupied slot's flag up
        /// to _high.
        /// </summary>
        public void ResampleChipFlags()
        {
            TeammateListHost.RefreshViewerChip();
            for (int i = 0; i < _high; i++)
            {
                Slot slot = _slots[i];
                if (slot?.Player == null) continue;
                slot.TargetUnchipped = slot.Player.IsUnchipped();
            }
        }

        /// <summary>
        /// Stores a talk line for the slot bound to this body, cut by Cap. Lines from bodies
        /// missing from _byBody, or from emptied slots, are dropped.
        /// </summary>
        public void NoteYap(Body body, string line)
        {
            if (body == null || string.IsNullOrEmpty(line)) return;
            if (!_byBody.TryGetValue(body, out int i) || (uint)i >= (uint)_slots.Count) return;

            Slot slot = _slots[i];
            if (slot.Player == null) return;

            string text = Cap(line);
            if (slot.Yap != text) slot.Yap = text;
        }

        // Right-click opens the interaction menu, the wheel pages inside the panel,
        // and repaint draws the header and the four rows of the current page.
        public void Draw()
        {
            Event current = Event.current;
            // While hidden or covered, the panel and hit rects are zeroed so RightClick and Drag
            // find no row under the cursor.
            if (current == null || _collapsed || _high == 0 || Covered())
            {
                _panel = default(Rect);
                for (int i = 0; i < PageSize; i++) _hit[i] = default(Rect);
                return;
            }

            // Right-click is handled before layout, so it tests the rects stored by the previous
            // repaint.
            if (current.type == EventType.MouseDown && current.button == 1)
            {
                RightClick(current);
                return;
            }

            bool wheel = current.type == EventType.ScrollWheel;
            bool repaint = current.type == EventType.Repaint;
            if (!wheel && !repaint) return;

            // Scale is relative to 1080 lines and floored at 0.75. At 720 lines s would be about
            // 0.67 and becomes 0.75.
            float s = Screen.height / 1080f;
            if (s < 0.75f) s = 0.75f;
            EnsureStyles(s);

            // Ceiling division: 5 teammates give (5 + 3) / 4 = 2 pages. _page is clamped because a
            // shrinking _high can leave it past the end.
            int pages = (_high + PageSize - 1) / PageSize;
            if (_page >= pages) _page = pages - 1;
            if (_page < 0) _page = 0;

            // At s = 1 the panel is 360 wide and 4 × 112 + 3 × 8 = 472 tall. It is centred
            // vertically (y = 304 at 1080 lines) and ends 3 pixels left of the depth meter.
            float width = 360f * s;
            float rowH = 112f * s;
            float gap = 8f * s;
            float height = 4f * rowH + 3f * gap;
            float x = MeterLeft() - width - 3f;
            float y = (Screen.height - height) * 0.5f;
            _panel = new Rect(x, y, width, height);

            // Scrolling down moves forward one page. The event is used only when the cursor is
            // over the panel and there is more than one page.
            if (pages > 1 && wheel && _panel.Contains(current.mousePosition))
            {
                if (current.delta.y > 0f) _page++;
                else if (current.delta.y < 0f) _page--;
                if (_page < 0) _page = 0;
                if (_page >= pages) _page = pages - 1;
                current.Use();
            }
            // Scroll events stop here; only repaint draws.
            if (!repaint) return;

            float headerH = 14f * s;
            // The header sits just above the panel. The page label takes its left 40% and the hide
            // hint is right-aligned across the full width.
            Rect header = new Rect(x, y - headerH - 2f * s, width, headerH);
            if (pages > 1)
            {
                // The key combines page and page count, so the label string is rebuilt when either
                // changes rather than every repaint.
                int key = _page * 16 + pages;
                if (key != _pageLabelKey)
                {
                    _pageLabelKey = key;
                    _pageLabel = (_page + 1).ToString() + "/" + pages.ToString();
                }
                GUI.Label(new Rect(header.x, header.y, header.width * 0.4f, header.height), _pageLabel, _small);
            }
            GUI.Label(header, Bind.HideText(), _smallRight);

            int first = _page * PageSize;
            // All four rows are drawn even past _high. Those get a null slot and show only their
            // frame and digit.
            for (int i = 0; i < PageSize; i++)
            {
                Rect row = new Rect(x, y + i * (rowH + gap), width, rowH);
                _hit[i] = row;
                Slot slot = first + i < _high ? _slots[first + i] : null;
                bool occupied = slot != null && slot.Player != null;
                DrawSlot(row, s, i + 1, occupied ? slot : null);
            }
        }

        /// <summary>
        /// The digit is the row number within a page, matching the shift hotkeys. Slot index 5
        /// gives 5 % 4 + 1 = 2.
        /// </summary>
        internal bool TrySlotDigit(ScavPlayer plr, out int digit)
        {
            digit = 0;
            if (plr == null || !_index.TryGetValue(plr, out int i) || i < 0) return false;

            digit = i % PageSize + 1;
            return true;
        }

        // ---------------------------------------------------------------- input

        private static bool Covered()
        {
            // Tick and Draw both consult this, so the list yields to the trading menu and to an
            // active cutscene.
            if (Util.IsInTradingMenu()) return true;

            WorldGeneration world = WorldGeneration.world;
            return world != null && world.cutsceneActive;
        }

        private void RightClick(Event current)
        {
            Vector2 at = current.mousePosition;
            int page = _page * PageSize;
            for (int i = 0; i < PageSize; i++)
            {
                // Only rows drawn in the last repaint can match.
                if (_hit[i].width <= 0f || !_hit[i].Contains(at)) continue;

                int index = page + i;
                // A row past the slot list, or without a player, body or network body, ends the
                // search without using the event.
                if ((uint)index >= (uint)_slots.Count) return;

                Slot s = _slots[index];
                ScavPlayer plr = s == null ? null : s.Player;
                if (plr == null || plr.body == null) return;

                NetBody net = plr.netBody;
                if (net == null || net.body == null) return;

                // Right-clicking the row whose menu is already open closes it. Any other row opens
                // the menu for that player.
                if (UIInGame.interaction_menu_target_body != net)
                    UIInGame.StartPlayerInteractionMenu(net);
                else
                    UIInGame.StopPlayerInteractionMenu();

                current.Use();
                return;
            }
        }

        private void Hotkeys()
        {
            // Shift must be held. Only the first digit found pressed this frame, checked from 1
            // up, is acted on, and it maps to that row of the current page.
            if (!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift)) return;

            int choice = -1;
            if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1)) choice = 0;
            else if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2)) choice = 1;
            else if (Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Keypad3)) choice = 2;
            else if (Input.GetKeyDown(KeyCode.Alpha4) || Input.GetKeyDown(KeyCode.Keypad4)) choice = 3;
            if (choice >= 0) OpenAt(_page * PageSize + choice);
        }

        // While an item is dragged and the cursor is over a row, vitals open for that
        // row's player. Row rects are stored in GUI space with Y down from the top;
        // Input.mousePosition is Y up, so compare in the rect's space.
        private void Drag()
        {
            PlayerCamera cam = PlayerCamera.main;
            if (cam == null) return;

            Item item = cam.dragItem;
            // With no dragged item the memo resets, so dragging the same item onto the same row
            // later opens it again.
            if (item == null)
            {
                _dragItemId = 0;
                _dragSlot = -1;
                return;
            }

            Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            int hit = -1;
            for (int i = 0; i < PageSize; i++)
            {
                // The first matching row of the current page wins.
                if (_hit[i].width <= 0f || !_hit[i].Contains(mouse)) continue;
                hit = _page * PageSize + i;
                break;
            }
            if (hit < 0) return;

            // One open per (item, row), not every frame.
            int id = item.GetInstanceID();
            if (_dragItemId == id && _dragSlot == hit) return;
            _dragItemId = id;
            _dragSlot = hit;
            OpenAt(hit);
        }

        // ---------------------------------------------------------------- levers

        private void OpenAt(int index)
        {
            // Guards: the index is in range, a body is bound, the game is not paused and the local
            // body is within interaction distance. Any failure leaves every panel as it was.
            if ((uint)index >= (uint)_slots.Count) return;

            Slot s = _slots[index];
            if (s.Player == null || s.Body == null) return;
            if (PauseHandler.paused) return;

            Body local = Util.GetLocalBody();
            if (local == null || s.Body == null) return;
            if (!KM.DistanceCheck(local, s.Body, SharedMain.max_player_interaction_distance)) return;

            PlayerCamera cam = PlayerCamera.main;
            if (cam == null) return;

            // The radial menu and each other open panel are shut, each through its own toggle or
            // close call, before the wound view opens.
            cam.radialOpen = false;

            // Close the crafting, trade and container panels first.
            if (cam.craftingPanel != null && cam.craftingPanel.activeSelf) cam.OpenCraftScreen();
            if (cam.tradeMenu != null && cam.tradeMenu.activeSelf) cam.ToggleTradeMenu();
            if (cam.currentContainer != null || (cam.containerMenu != null && cam.containerMenu.activeSelf)) cam.CloseContainer();

            MinigameBase mg = MinigameBase.main;
            // A minigame is ended only if it allows exit. Otherwise it keeps running and the view
            // still opens.
            if (mg != null && mg.currentMinigame != null && mg.currentMinigame.CanExit())
                mg.EndMinigame();

            // An open view of another body is closed first.
            if (PlayerCamera_ToggleWoundView_MultiplayerPatch.IsOpen())
            {
                WoundView view = WoundView.view;
                // A view already showing this body is not toggled shut before OpenSpecificBody is
                // called for it.
                if (view == null || view.body != s.Body)
                    cam.ToggleWoundView(false);
            }

            PlayerCamera_ToggleWoundView_MultiplayerPatch.OpenSpecificBody(s.Body, true);
        }

        // One read step per call, paced by the unscaled clock.
        private void StepJob()
        {
            // Step 0 waits for the pace timer, then picks the next occupied slot. The reads happen
            // on later calls, one stage per call.
            if (_step == 0)
            {
                if (Time.unscaledTime < _nextStep) return;

                _nextStep = Time.unscaledTime + StepGap;
                _job = NextOccupied();
                if (_job != null) _step = 1;
                return;
            }

            // Job and step are taken and cleared first, so any early return below ends the chain.
            // The next pick then waits for the timer.
            Slot s = _job;
            _job = null;
            int step = _step;
            _step = 0;

            if (s == null || s.Player == null) return;

            // Rebinding before each stage follows a body change between stages. A missing body
            // stops the chain.
            BindBody(s);
            if (s.Body == null) return;

            // Stages run 1 blood and danger, 2 vitals, 3 mood and moodles, 4 talk line, so a
            // picked slot is refreshed over four more calls. With picks StepGap apart, three
            // occupied slots are each revisited no more often than every 1.5 seconds.
            switch (step)
            {
                case 1:
                    ReadBlood(s);
                    ReadDanger(s);
                    _job = s;
                    _step = 2;
                    break;
                case 2:
                    ReadVitals(s);
                    _job = s;
                    _step = 3;
                    break;
                case 3:
                    ReadMood(s);
                    _job = s;
                    _step = 4;
                    break;
                default:
                    ReadYap(s);
                    break;
            }
        }

        // Round-robin over the occupied slots.
        private Slot NextOccupied()
        {
            // Checks at most _high slots from _rr, wrapping to 0. With _high = 3 and _rr = 2 it
            // checks 2, then 0, then 1. The next search starts after the slot returned.
            int n = _high;
            if (n == 0) return null;

            int start = _rr;
            // _rr can be past _high after DropStale shrinks it.
            if (start >= n) start = 0;

            for (int k = 0; k < n; k++)
            {
                int i = start + k;
                if (i >= n) i -= n;

                Slot s = _slots[i];
                if (s.Player == null) continue;

                _rr = i + 1;
                return s;
            }
            return null;
        }

        /// <summary>
        /// Writes the name and the blood line. Each string is reassigned only when its text
        /// changes.
        /// </summary>
        private void ReadBlood(Slot s)
        {
            Body b = s.Body;

            string n = s.Player.playerName;
            if (n == null) n = "";
            if (s.Name != n) s.Name = n;

            // Without a readable chip, the blood line shows the placeholder instead of a value.
            if (!s.ChipReadable)
            {
                if (s.Blood != ChipNotDetected) s.Blood = ChipNotDetected;
            }
            else
            {
                // Current and full volume both go through bloodToLitersBody and are multiplied by
                // bloodScale, then printed by FormatLiters.
                float scale = b.bloodScale;
                float liters = b.bloodToLitersBody(b.bloodVolume) * scale;
                float max = b.bloodToLitersBody(FullBlood) * scale;

                string line = "Blood: " + FormatLiters(liters) + "L/" + FormatLiters(max) + "L";
                if (s.Blood != line) s.Blood = line;
            }
        }

        /// <summary>
        /// Danger is the worst of ten ramps, each clamped by InverseLerp to 0 at its normal end and
        /// 1 at its bad end. It tints the row red in DrawSlot and does not depend on chip
        /// readability.
        /// </summary>
        private void ReadDanger(Slot s)
        {
            Body b = s.Body;

            float scale = b.bloodScale;
            // normal is 5 litres times bloodScale. At scale 1 with 4 litres, InverseLerp(5, 3, 4)
            // gives 0.5.
            float normal = 5f * scale;
            float liters = b.bloodToLitersBody(b.bloodVolume) * scale;
            // Bleeding is converted to litres per minute. That ramp is full at a fifth of normal
            // volume per minute, 1 litre at scale 1.
            float perMin = b.bloodToLiters(b.totalBleedSpeed * scale) * 60f;
            // food is the mean of hunger and thirst. Its ramp reaches 1 at 15.
            float food = (b.hunger + b.thirst) * 0.5f;
            float rate = b.heartRate;

            float d = Mathf.InverseLerp(normal, normal * 0.6f, liters);
            d = Mathf.Max(d, Mathf.InverseLerp(0f, normal * 0.2f, perMin));
            d = Mathf.Max(d, Mathf.InverseLerp(FullBlood, 60f, b.brainHealth));
            d = Mathf.Max(d, Mathf.InverseLerp(FullBlood, 50f, b.bloodOxygen));
            d = Mathf.Max(d, Mathf.InverseLerp(0f, -60f, b.totalHappiness));
            d = Mathf.Max(d, Mathf.InverseLerp(0f, FullBlood, b.averagePain));
            d = Mathf.Max(d, Mathf.InverseLerp(FullBlood, 15f, food));
            d = Mathf.Max(d, Mathf.InverseLerp(0f, 35f, b.septicShock));
            // Heart rate ramps both ways: down from 60 toward 0, and up from 140 toward 200. A
            // rate of 170 gives 0.5.
            d = Mathf.Max(d, Mathf.InverseLerp(60f, 0f, rate));
            d = Mathf.Max(d, Mathf.InverseLerp(140f, 200f, rate));

            s.Danger = d;
        }

        /// <summary>
        /// Consciousness needs a chip. Satiety, the mean of hunger and thirst, is always shown:
        /// hunger 60 and thirst 44 give 52.
        /// </summary>
        private void ReadVitals(Slot s)
        {
            Body b = s.Body;

            if (!s.ChipReadable)
            {
                if (s.Mind != ChipNotDetected) s.Mind = ChipNotDetected;
            }
            else
            {
                string mind = "Consciousness: " + Mathf.RoundToInt(b.consciousness) + "%";
                if (s.Mind != mind) s.Mind = mind;
            }

            string hn = "Satiety: " + Mathf.RoundToInt((b.hunger + b.thirst) * 0.5f);
            if (s.Satiety != hn) s.Satiety = hn;
        }

        /// <summary>
        /// Mood text needs a chip. Moodles are rebuilt either way, and Push filters out the
        /// chip-only ones.
        /// </summary>
        private void ReadMood(Slot s)
        {
            if (!s.ChipReadable)
            {
                if (s.Mood != ChipNotDetected) s.Mood = ChipNotDetected;
            }
            else
            {
                string h = "Mood: " + Mathf.RoundToInt(s.Body.totalHappiness) + "%";
                if (s.Mood != h) s.Mood = h;
            }

            FillMoodles(s);
        }
        /// <summary>
        /// Goes through NoteYap, so the same body lookup and Cap apply.
        /// </summary>
        private void ReadYap(Slot s)
        {
            Talker t = s.Body.talker;
            if (t == null) return;

            NoteYap(s.Body, CurrentLine(t));
        }

        // ------------------------------------------------------------- moodles

        private void FillMoodles(Slot slot)
        {
            // The count is reset first, so a dead body or a missing manager or world leaves the
            // row empty. Checks run in fixed order and Push stops at ten, so later conditions are
            // dropped once earlier ones fill the row.
            slot.MoodleCount = 0;

            Body b = slot.Body;
            MoodleManager mgr = MoodleManager.main;
            if (b == null || !b.alive || mgr == null || mgr.icons == null || WorldGeneration.world == null) return;

            // Focused takes precedence over horror. Horror of 50 or less shows the milder icon at
            // intensity 1.
            if (b.focusedLevel > 0f) Push(slot, mgr, 8, "focused");
            else if (b.horrifiedLevel > 0f)
                Push(slot, mgr, b.horrifiedLevel <= 50f ? 1 : 3, b.horrifiedLevel <= 50f ? "impendingdoom" : "horrified");

            // These depend on the viewer's chip flag, not the target's, and are skipped during
            // cardiac arrest. A rate of 180 gives tachycardia at intensity 1.
            if (TeammateListHost.ViewerUnchipped && !b.inCardiacArrest)
            {
                if (b.heartRate > 110f)
                    Push(slot, mgr, b.heartRate <= 160f ? 0 : b.heartRate <= 200f ? 1 : 2, "tachycardia");
                else if (b.heartRate < 60f)
                    Push(slot, mgr, b.heartRate >= 40f ? 0 : 1, "bradycardia");

                if (b.fibrillationProgress > 50f || b.heartRate > 240f)
                    Push(slot, mgr, 3, "palpitations");
            }

            if (b.lastStandTime > 0f) Push(slot, mgr, 8, "lastleg");

            // Each ladder tests its worst band first, so one intensity per condition is pushed.
            // Brain health 70 gives braindamage at 1.
            if (b.brainHealth < 30f) Push(slot, mgr, 3, "braindamage", true);
            else if (b.brainHealth < 60f) Push(slot, mgr, 2, "braindamage", true);
            else if (b.brainHealth < 80f) Push(slot, mgr, 1, "braindamage", true);
            else if (b.brainHealth < 95f) Push(slot, mgr, 0, "braindamage", true);

            if (b.strokeAmount > 70f) Push(slot, mgr, 3, "stroke", true);

            if (b.inCardiacArrest) Push(slot, mgr, 3, "cardiacarrest");
            else if (b.fibrillationProgress > 75f) Push(slot, mgr, 3, "arrythmia", true);
            else if (b.fibrillationProgress > 50f) Push(slot, mgr, 2, "arrythmia", true);
            else if (b.fibrillationProgress > 15f) Push(slot, mgr, 1, "arrythmia", true);

            // Blood pressure moodles are suppressed during cardiac arrest.
            if (!b.inCardiacArrest)
            {
                if (b.bloodPressure < 60f) Push(slot, mgr, 3, "hypotension", true);
                else if (b.bloodPressure < 83f) Push(slot, mgr, 2, "hypotension", true);
                else if (b.bloodPressure < 96f) Push(slot, mgr, 1, "hypotension", true);
                else if (b.bloodPressure < 110f) Push(slot, mgr, 0, "hypotension", true);

                if (b.bloodPressure > 180f) Push(slot, mgr, 3, "hypertension", true);
                else if (b.bloodPressure > 162f) Push(slot, mgr, 2, "hypertension", true);
                else if (b.bloodPressure > 145f) Push(slot, mgr, 1, "hypertension", true);
                else if (b.bloodPressure > 130f) Push(slot, mgr, 0, "hypertension", true);
            }

            if (!b.breathing) Push(slot, mgr, 3, "cantbreathe");
            else if (b.respiratoryRate < 50f) Push(slot, mgr, 1, "hypoventilation");
            else if (b.respiratoryRate < 90f) Push(slot, mgr, 0, "hypoventilation");

            // A low muscle health on limbs[1] shows thoraxdestroyed. The length test guards the
            // index.
            Limb[] limbs = b.limbs;
            if (limbs != null && limbs.Length > 1 && limbs[1] != null && limbs[1].muscleHealth < 4f)
                Push(slot, mgr, 3, "thoraxdestroyed");
            if (b.hemothorax > 40f) Push(slot, mgr, 1, "hemothorax", true);
            if (b.hasPulmonaryEmbolism) Push(slot, mgr, 3, "pulmonaryembolism", true);

            if (b.bloodOxygen < 45f) Push(slot, mgr, 3, "oxygen", true);
            else if (b.bloodOxygen < 60f) Push(slot, mgr, 2, "oxygen", true);
            else if (b.bloodOxygen < 75f) Push(slot, mgr, 1, "oxygen", true);
            else if (b.bloodOxygen < 90f) Push(slot, mgr, 0, "oxygen", true);

            if (b.radiationSickness > 80f) Push(slot, mgr, 3, "irradiated", true);
            else if (b.radiationSickness > 50f) Push(slot, mgr, 2, "irradiated", true);
            else if (b.radiationSickness > 30f) Push(slot, mgr, 1, "irradiated", true);
            else if (b.radiationSickness > 10f) Push(slot, mgr, 0, "irradiated", true);

            if (b.averagePain > 80f) Push(slot, mgr, 3, "pain");
            else if (b.averagePain > 55f) Push(slot, mgr, 2, "pain");
            else if (b.averagePain > 30f) Push(slot, mgr, 1, "pain");
            else if (b.averagePain > 10f) Push(slot, mgr, 0, "pain");
            if (b.painShock > 0.3f) Push(slot, mgr, 3, "shock");

            Painkillers pk;
            if (b.TryGetComponent(out pk))
            {
                float opiate = pk.actualOpiateReception;
                if (opiate > 80f) Push(slot, mgr, 3, "overdose", true);
                else if (opiate > 50f) Push(slot, mgr, 2, "overdose", true);
                else if (opiate > 20f) Push(slot, mgr, 1, "overdose", true);
                else if (opiate > 5f) Push(slot, mgr, 0, "overdose", true);

                if (opiate < -34f) Push(slot, mgr, 3, "withdrawal", true);
                else if (opiate < -25f) Push(slot, mgr, 2, "withdrawal", true);
                else if (opiate < -15f) Push(slot, mgr, 1, "withdrawal", true);
                else if (opiate < -5f) Push(slot, mgr, 0, "withdrawal", true);
            }

            if (b.onHardStimulants) Push(slot, mgr, 6, "stimulants", true);

            // Low muscle health on limbs[0] shows concussion and suppresses the consciousness
            // moodles. At consciousness 20 or less, a sleeping body shows asleep instead of
            // unconscious.
            if (limbs != null && limbs.Length > 0 && limbs[0] != null && limbs[0].muscleHealth < 14.4f)
                Push(slot, mgr, 3, "concussion", true);
            else if (b.consciousness <= 20f) Push(slot, mgr, b.sleeping ? 4 : 3, b.sleeping ? "asleep" : "unconscious");
            else if (b.consciousness < 30f) Push(slot, mgr, 3, "confused");
            else if (b.consciousness < 55f) Push(slot, mgr, 2, "confused");
            else if (b.consciousness < 72f) Push(slot, mgr, 1, "confused");
            else if (b.consciousness < 90f) Push(slot, mgr, 0, "confused");

            if (b.overdoseIndex > 0) Push(slot, mgr, 3, "drugoverdose", true);

            // Intensity is (internalBleeding - 1) / 25 truncated, so 30 gives 1. Push clamps it to
            // the background range.
            if (b.internalBleeding > 5f)
                Push(slot, mgr, (int)((b.internalBleeding - 1f) / 25f), "internalBleed", true);

            // Each bleeding band has its own icon key as well as its own intensity.
            if (b.totalBleedSpeed > 0.3f) Push(slot, mgr, 3, "maxbleeding");
            else if (b.totalBleedSpeed > 0.15f) Push(slot, mgr, 2, "heavybleeding");
            else if (b.totalBleedSpeed > 0.06f) Push(slot, mgr, 1, "bleeding");
            else if (b.totalBleedSpeed > 0f) Push(slot, mgr, 0, "smallbleeding");

            if (b.stamina <= 15f) Push(slot, mgr, 3, "exertion");
            else if (b.stamina < 35f) Push(slot, mgr, 2, "exertion");
            else if (b.stamina < 50f) Push(slot, mgr, 1, "exertion");
            else if (b.stamina < 70f) Push(slot, mgr, 0, "exertion");

            // Worst of all limbs, not one.
            float infection = 0f;
            // Dismembered limbs are skipped. Timers count only while the limb is broken or
            // dislocated.
            float boneHeal = 0f;
            float dislocTimer = 0f;
            if (limbs != null)
            {
                foreach (Limb limb in limbs)
                {
                    if (limb == null || limb.dismembered) continue;
                    if (limb.infectionAmount > infection) infection = limb.infectionAmount;
                    if (limb.broken && limb.boneHealTimer > boneHeal) boneHeal = limb.boneHealTimer;
                    if (limb.dislocated && limb.dislocationTimer > dislocTimer) dislocTimer = limb.dislocationTimer;
                }
            }

            // Intensity is the timer times 0.03, rounded, so a timer of 60 gives 1.8 and then 2.
            if (boneHeal > 0f) Push(slot, mgr, Mathf.RoundToInt(boneHeal * 0.03f), "brokenbone", true);
            if (dislocTimer > 0f) Push(slot, mgr, Mathf.RoundToInt(dislocTimer * 0.03f), "dislocation", true);
            // limbs[0] and limbs[1] also push their own icons, so one limb can add both a generic
            // and a specific moodle.
            if (limbs != null && limbs.Length > 1 && limbs[0] != null && limbs[0].broken)
                Push(slot, mgr, Mathf.RoundToInt(limbs[0].boneHealTimer * 0.03f), "brokenneck", true);
            if (limbs != null && limbs.Length > 1 && limbs[1] != null && limbs[1].broken)
                Push(slot, mgr, Mathf.RoundToInt(limbs[1].boneHealTimer * 0.03f), "brokenribs", true);
            if (limbs != null && limbs.Length > 1 && limbs[0] != null && limbs[0].dislocated)
                Push(slot, mgr, Mathf.RoundToInt(limbs[0].dislocationTimer * 0.03f), "dislocatedjaw", true);
            if (limbs != null && limbs.Length > 1 && limbs[1] != null && limbs[1].dislocated)
                Push(slot, mgr, Mathf.RoundToInt(limbs[1].dislocationTimer * 0.03f), "dislocatedspine", true);

            if (infection > 80f) Push(slot, mgr, 3, "infected");
            else if (infection > 60f) Push(slot, mgr, 2, "infected");
            else if (infection > 40f) Push(slot, mgr, 1, "infected");
            else if (infection > 25f) Push(slot, mgr, 0, "infected", true);

            if (b.septicShock > 80f) Push(slot, mgr, 3, "sepsis", true);
            else if (b.septicShock > 50f) Push(slot, mgr, 2, "sepsis", true);
            else if (b.septicShock > 10f) Push(slot, mgr, 1, "sepsis", true);

            if (b.venomCurrent > 90f) Push(slot, mgr, 3, "venom");
            else if (b.venomCurrent > 55f) Push(slot, mgr, 2, "venom");
            else if (b.venomCurrent > 25f) Push(slot, mgr, 1, "venom");
            else if (b.venomCurrent > 2f) Push(slot, mgr, 0, "venom");

            if (b.energy <= 7f) Push(slot, mgr, 3, "tired");
            else if (b.energy < 15f) Push(slot, mgr, 2, "tired");
            else if (b.energy < 25f) Push(slot, mgr, 1, "tired");
            else if (b.energy < 35f) Push(slot, mgr, 0, "tired");

            // The base thresholds are scaled down by unhappiness; a cheerful body reads
            // hungry at a higher number than a miserable one.
            float mult = Mathf.Clamp01(1f + b.happiness * 0.009f);
            if (b.hunger <= 15f * mult) Push(slot, mgr, 3, "hunger");
            else if (b.hunger < 35f * mult) Push(slot, mgr, 2, "hunger");
            else if (b.hunger < 50f * mult) Push(slot, mgr, 1, "hunger");
            else if (b.hunger < 75f * mult) Push(slot, mgr, 0, "hunger");

            // Hunger above 100 shows the same icon at intensities 4 and 5.
            if (b.hunger > 120f) Push(slot, mgr, 5, "hunger");
            else if (b.hunger > 100f) Push(slot, mgr, 4, "hunger");

            if (b.thirst <= 20f) Push(slot, mgr, 3, "thirst");
            else if (b.thirst < 35f) Push(slot, mgr, 2, "thirst");
            else if (b.thirst < 55f) Push(slot, mgr, 1, "thirst");
            else if (b.thirst < 75f) Push(slot, mgr, 0, "thirst");

            if (b.thirst > 175f) Push(slot, mgr, 3, "overhydrated");
            else if (b.thirst > 125f) Push(slot, mgr, 1, "overhydrated");
            else if (b.thirst > 100f) Push(slot, mgr, 0, "overhydrated");

            if (b.sicknessAmount > 75f) Push(slot, mgr, 3, "sick");
            else if (b.sicknessAmount > 50f) Push(slot, mgr, 2, "sick");
            else if (b.sicknessAmount > 30f) Push(slot, mgr, 1, "sick");
            else if (b.sicknessAmount > 10f) Push(slot, mgr, 0, "sick");

            if (b.temperature > 41.5f) Push(slot, mgr, 3, "hot");
            else if (b.temperature > 40.25f) Push(slot, mgr, 2, "hot");
            else if (b.temperature > 39f) Push(slot, mgr, 1, "hot");
            else if (b.temperature > 38f) Push(slot, mgr, 0, "hot");

            if (b.temperature < 28f) Push(slot, mgr, 3, "cold");
            else if (b.temperature < 32.5f) Push(slot, mgr, 2, "cold");
            else if (b.temperature < 34f) Push(slot, mgr, 1, "cold");
            else if (b.temperature < 35.5f) Push(slot, mgr, 0, "cold");

            // The low ladder uses a different icon per band. The happy ladder below uses one icon
            // at intensities 4 to 7.
            if (b.totalHappiness <= -75f) Push(slot, mgr, 3, "miserable");
            else if (b.totalHappiness < -50f) Push(slot, mgr, 2, "depression");
            else if (b.totalHappiness < -30f) Push(slot, mgr, 1, "gloomy");
            else if (b.totalHappiness < -10f) Push(slot, mgr, 0, "sad");

            if (b.totalHappiness >= 75f) Push(slot, mgr, 7, "happy");
            else if (b.totalHappiness > 50f) Push(slot, mgr, 6, "happy");
            else if (b.totalHappiness > 30f) Push(slot, mgr, 5, "happy");
            else if (b.totalHappiness > 10f) Push(slot, mgr, 4, "happy");

            if (b.clawHealth < 25f) Push(slot, mgr, 1, "clawdamage");
            else if (b.clawHealth < 60f) Push(slot, mgr, 0, "clawdamage");

            if (b.hearingLoss > 70f) Push(slot, mgr, 2, "hearingloss");
            else if (b.hearingLoss > 40f) Push(slot, mgr, 1, "hearingloss");
            else if (b.hearingLoss > 15f) Push(slot, mgr, 0, "hearingloss");

            if (b.dirtyness > 80f) Push(slot, mgr, 1, "dirty");
            else if (b.dirtyness > 50f) Push(slot, mgr, 0, "dirty");

            if (b.overEncumberance > 0.85f) Push(slot, mgr, 3, "encumbered");
            else if (b.overEncumberance > 0.55f) Push(slot, mgr, 2, "encumbered");
            else if (b.overEncumberance > 0.3f) Push(slot, mgr, 1, "encumbered");
            else if (b.overEncumberance > 0f) Push(slot, mgr, 0, "encumbered");

            if (b.wetness > 70f) Push(slot, mgr, 3, "wet");
            else if (b.wetness > 45f) Push(slot, mgr, 2, "wet");
            else if (b.wetness > 20f) Push(slot, mgr, 1, "wet");
            else if (b.wetness > 5f) Push(slot, mgr, 0, "wet");
        }

        // Keys the manager holds no sprite for are skipped.
        private static void Push(Slot slot, MoodleManager mgr, int intensity, string icon, bool chippedOnly = false)
        {
            // A moodle is also skipped once ten are stored, or when it is chip-only and the slot's
            // chip is unreadable. Intensity then picks a background from backgroundIcons, clamped
            // to its range: 7 with four backgrounds uses index 3.
            Sprite sprite;
            if (slot.MoodleCount >= 10 || (chippedOnly && !slot.ChipReadable) ||
                !mgr.icons.TryGetValue(icon, out sprite) || sprite == null) return;

            Sprite back = null;
            Sprite[] shades = mgr.backgroundIcons;
            // With no backgrounds, back stays null and DrawSprite skips it.
            if (shades != null && shades.Length > 0)
            {
                if (intensity < 0) intensity = 0;
                if (intensity >= shades.Length) intensity = shades.Length - 1;
                back = shades[intensity];
            }

            int i = slot.MoodleCount;
            slot.MoodleBack[i] = back;
            slot.MoodleIcon[i] = sprite;
            slot.MoodleCount = i + 1;
        }

        // -------------------------------------------------------------- styling

        // The mod's "gamefont" asset, looked up under either assets type name.
        private static Font GameFont()
        {
            // The lookup runs once. A missing type or field gives null, and EnsureStyles then
            // falls back to the skin font. The field's value is read on every call, so a font
            // assigned after the lookup is still found.
            if (!_gameFontReady)
            {
                _gameFontReady = true;
                var assets = AccessTools.TypeByName("Together.CoopModAssets")
                    ?? AccessTools.TypeByName("LanrorexCasualtiesMP.CoopModAssets");
                if (assets != null) _gameFontField = assets.GetField("gamefont", BindingFlags.Public | BindingFlags.Static);
            }
            return _gameFontField == null ? null : _gameFontField.GetValue(null) as Font;
        }

        // One decimal, dropped when it is zero.
        private static string FormatLiters(float value)
        {
            // Rounds to tenths first. 4.96 becomes 5.0 and prints as "5"; 4.24 prints as "4.2".
            float one = Mathf.Round(value * 10f) / 10f;
            float whole = Mathf.Round(one);
            return Mathf.Abs(one - whole) < 0.001f ? whole.ToString("0") : one.ToString("0.0");
        }

        // The talker's current line, read by reflection.
        public static string CurrentLine(Talker talker)
        {
            if (!_lineReady)
            {
                _lineReady = true;
                // Searches public and non-public instance fields. A missing field, a null talker
                // or a non-string value yields null, which NoteYap ignores.
                _lineField = typeof(Talker).GetField("currentString", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            }
            return _lineField == null || talker == null ? null : _lineField.GetValue(talker) as string;
        }

        // The player's color under either field name, made opaque.
        private static Color NameColor(ScavPlayer plr)
        {
            // A Color24 is converted and a Color is used directly. Values of other types, or no
            // field at all, give white.
            if (!_colorReady)
            {
                _colorReady = true;
                _colorField = typeof(ScavPlayer).GetField("playerColor", BindingFlags.Public | BindingFlags.Instance)
                    ?? typeof(ScavPlayer).GetField("plrcolor", BindingFlags.Public | BindingFlags.Instance);
            }
            if (_colorField == null || plr == null) return Color.white;

            object raw = _colorField.GetValue(plr);
            if (raw is Color24 c24) { Color color = (Color)c24; color.a = 1f; return color; }
            if (raw is Color c) { c.a = 1f; return c; }
            return Color.white;
        }

        private static string Cap(string line)
        {
            // Keeps at most 30 characters and stops at the first line break, so "hi\nthere"
            // becomes "hi". The original string is returned when nothing is cut.
            int length = line.Length;
            int shown = 0;
            for (int i = 0; i < length; i++)
            {
                if (shown >= 30 || line[i] == '\n' || line[i] == '\r') break;
                shown++;
            }
            return shown == length ? line : line.Substring(0, shown);
        }

        // Chat box or console open: keys are text, not shortcuts.
        private static bool Typing()
        {
            if (Chat.CHAT_textbox_input_focused) return true;
            ConsoleScript console = ConsoleScript.instance;
            return console != null && console.active;
        }

        // ------------------------------------------------------------- reconcile

        // The dictionary changes on join and leave, so the reconcile is gated on its
        // count, with a two-second backstop for a remove-plus-add that keeps it equal.
        private void ReconcileIfChanged()
        {
            var dict = ScavPlayer.ClientIdToPlayerDict;
            int count = dict == null ? 0 : dict.Count;
            float now = Time.unscaledTime;
            // Skips while the count is unchanged and the backstop has not expired. Either
            // condition failing runs the full pass.
            if (count == _rosterCount && now < _nextRoster) return;

            _rosterCount = count;
            _nextRoster = now + 2f;
            // Touch stamps every present player with the new generation, and DropStale then clears
            // slots still holding an older one. The local player never gets a slot.
            _gen++;

            if (dict != null)
            {
                ScavPlayer local = ScavPlayer.LocalPlayer;
                foreach (KeyValuePair<knetid, ScavPlayer> pair in dict)
                {
                    ScavPlayer plr = pair.Value;
                    if (plr == null || plr == local) continue;
                    Touch(plr);
                }
            }
            DropStale();
        }

        /// <summary>
        /// Keeps _byBody in step when a player's body changes: the old body's entry is removed and
        /// the new body mapped to the slot's index. Players missing from _index are left alone.
        /// </summary>
        private void BindBody(Slot slot)
        {
            int i;
            if (!_index.TryGetValue(slot.Player, out i)) return;

            Body body = slot.Player.body;
            if (slot.Body == body) return;

            if (slot.Body != null) _byBody.Remove(slot.Body);
            slot.Body = body;
            if (body != null) _byBody[body] = i;
        }

        // Only the rows on the shown page.
        private void RefreshPageRange()
        {
            // Rows on other pages keep their last InRange until their page is shown or Touch runs.
            int first = _page * PageSize;
            int end = first + PageSize;
            if (end > _high) end = _high;
            for (int i = first; i < end; i++)
            {
                Slot slot = _slots[i];
                if (slot == null || slot.Player == null) continue;
                RefreshSlotRange(slot);
            }
        }

        private static void RefreshSlotRange(Slot slot)
        {
            // With no local or bound body the row is out of range, which draws it greyed with Lost
            // Connection. With range rules off, any bound body counts as in range. Otherwise the
            // limit is three times the interaction distance.
            Body local = Util.GetLocalBody();
            Body body = slot.Body;
            if (local == null || body == null)
            {
                slot.InRange = false;
                return;
            }

            if (!Multiplayer.rules.TeammateListUsesRange)
            {
                slot.InRange = true;
                return;
            }

            slot.InRange = KM.DistanceCheck(local, body, SharedMain.max_player_interaction_distance * RangeMult);
        }

        /// <summary>
        /// Known players keep their slot. New ones take the lowest empty slot, or a new slot at the
        /// end, which raises _high. Every call restamps and rebinds, and refreshes colour, chip
        /// flag, range, icon and name.
        /// </summary>
        private void Touch(ScavPlayer plr)
        {
            Slot slot;
            int i;
            if (_index.TryGetValue(plr, out i))
            {
                slot = _slots[i];
            }
            else
            {
                i = FirstEmpty();
                if (i < 0)
                {
                    i = _slots.Count;
                    slot = new Slot();
                    _slots.Add(slot);
                }
                else
                {
                    slot = _slots[i];
                }

                slot.Player = plr;
                _index[plr] = i;
                if (i + 1 > _high) _high = i + 1;
            }

            slot.Stamp = _gen;
            slot.NameColor = NameColor(plr);
            BindBody(slot);
            slot.TargetUnchipped = plr.IsUnchipped();
            RefreshSlotRange(slot);

            // The species icon is rebuilt when the body's type changes or none is bound yet.
            int species = slot.Body != null ? slot.Body.charType : 0;
            if (slot.Species != species || slot.Head == null)
            {
                slot.Species = species;
                SpeciesIcon.Assign(slot, species);
            }

            string n = plr.playerName;
            if (n == null) n = "";
            if (slot.Name != n) slot.Name = n;
        }

        /// <summary>
        /// Returns the lowest index with no player, or -1 when every slot is taken. Reusing gaps
        /// keeps _high as small as possible.
        /// </summary>
        private int FirstEmpty()
        {
            int count = _slots.Count;
            for (int i = 0; i < count; i++)
                if (_slots[i].Player == null) return i;

            return -1;
        }

        /// <summary>
        /// Clears each slot with an old stamp, removing its dictionary entries while Player and
        /// Body still name them. It then recomputes _high from the last surviving slot. Emptied
        /// slots below _high stay in place, so other players keep their rows and digits.
        /// </summary>
        private void DropStale()
        {
            int count = _slots.Count;
            int high = 0;

            for (int i = 0; i < count; i++)
            {
                Slot slot = _slots[i];
                if (slot.Player == null) continue;

                if (slot.Stamp == _gen)
                {
                    high = i + 1;
                    continue;
                }

                _index.Remove(slot.Player);
                if (slot.Body != null) _byBody.Remove(slot.Body);

                slot.Player = null;
                slot.Body = null;
                slot.Name = "";
                slot.Mood = "";
                slot.Yap = "";
                slot.Blood = "";
                slot.Mind = "";
                slot.Satiety = "";
                slot.Danger = 0f;
                slot.MoodleCount = 0;
            }

            _high = high;

            // With no teammates one page is assumed, so _page stays 0 rather than -1.
            int pages = _high == 0 ? 1 : (_high + PageSize - 1) / PageSize;
            if (_page >= pages) _page = pages - 1;
        }

        // ------------------------------------------------------------------ gui

        private void EnsureStyles(float s)
        {
            // Styles are rebuilt only on first use or when screen height, font or size changed.
            int height = Screen.height;
            Font font = GameFont();
            if (font == null && GUI.skin != null) font = GUI.skin.font;

            // Font size follows the game's own UI size when a font is available.
            int size = font != null ? UIBullshit.GetCurFontSize(0.5f) : Mathf.RoundToInt(15f * s);
            // Size is floored at 12. The fallback without a font gives 15 at s = 1.
            if (size < 12) size = 12;
            if (_left != null && _styleH == height && _px != null && _font == font && _fontSize == size)
                return;

            _styleH = height;
            _font = font;
            _fontSize = size;

            if (_px == null)
            {
                _px = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _px.SetPixel(0, 0, Color.white);
                _px.Apply(false, true);
                _px.hideFlags = HideFlags.HideAndDontSave;
            }

            _left = new GUIStyle(GUI.skin.label);
            _left.font = font;
            _left.fontSize = size;
            _left.alignment = TextAnchor.MiddleLeft;
            _left.wordWrap = false;
            _left.clipping = TextClipping.Clip;
            _left.normal.textColor = Color.white;

            // Derived styles copy _left. Digits are 2 points smaller and small text is 72%, at
            // least 10: size 18 gives 16 and 13.
            _right = new GUIStyle(_left);
            _right.alignment = TextAnchor.MiddleRight;

            _digit = new GUIStyle(_left);
            _digit.fontSize = Mathf.Max(12, size - 2);
            _digit.alignment = TextAnchor.MiddleCenter;
            _digit.normal.textColor = new Color(0.82f, 0.86f, 0.9f, 1f);

            int low = Mathf.Max(10, Mathf.RoundToInt(size * 0.72f));
            _small = new GUIStyle(_left);
            _small.fontSize = low;
            _small.alignment = TextAnchor.MiddleLeft;
            _small.normal.textColor = _digit.normal.textColor;

            _smallRight = new GUIStyle(_small);
            _smallRight.alignment = TextAnchor.MiddleRight;
        }

        /// <summary>
        /// Returns the smallest screen x of the depth meter's four corners. Without a meter or
        /// RectTransform it returns the screen width, placing the panel at the right edge.
        /// </summary>
        private float MeterLeft()
        {
            PlayerCamera cam = PlayerCamera.main;
            GameObject meter = cam != null ? cam.depthMeter : null;
            if (meter == null) return Screen.width;

            // The transform and canvas are cached per meter object.
            if (meter != _meterObj)
            {
                _meterObj = meter;
                _meterRt = meter.GetComponent<RectTransform>();
                _meterCanvas = _meterRt != null ? _meterRt.GetComponentInParent<Canvas>() : null;
            }

            if (_meterRt == null) return Screen.width;

            if (_corners == null) _corners = new Vector3[4];
            // Corners are fetched every call, so a moving meter moves the panel.
            _meterRt.GetWorldCorners(_corners);

            float left = CornerX(_corners[0]);
            for (int i = 1; i < 4; i++)
            {
                float x = CornerX(_corners[i]);
                if (x < left) left = x;
            }
            return left;
        }

        // Screen-overlay canvases copy world corners straight through; screen-space-camera
        // and world-space canvases need a camera to project them.
        private float CornerX(Vector3 world)
        {
            if (_meterCanvas == null || _meterCanvas.renderMode == RenderMode.ScreenSpaceOverlay) return world.x;

            Camera camera = _meterCanvas.worldCamera;
            if (camera == null)
            {
                PlayerCamera main = PlayerCamera.main;
                if (main != null) camera = main.GetComponent<Camera>();
            }
            // With no camera found, the unprojected x is used.
            if (camera == null) return world.x;

            return camera.WorldToScreenPoint(world).x;
        }

        /// <summary>
        /// Draws frame, tint, digit, species icon and four text lines, restoring GUI.color on every
        /// exit. Out-of-range rows are greyed and their value lines replaced by Lost Connection.
        /// </summary>
        private void DrawSlot(Rect rect, float s, int digit, Slot slot)
        {
            Color stash = GUI.color;
            bool unlit = slot != null && !slot.InRange;

            // One frame texture cached per row size.
            EnsureFrame(Mathf.RoundToInt(rect.width), Mathf.RoundToInt(rect.height));

            GUI.color = unlit ? new Color(0.55f, 0.55f, 0.55f, 1f) : Color.white;
            GUI.DrawTexture(rect, _frame);
            Rect inner = Expand(rect, -6f);
            // In range, the inner fill's red channel is Danger at 25% alpha, so danger 0 gives a
            // faint black fill and 1 a faint red one.
            GUI.color = unlit ? new Color(0.35f, 0.35f, 0.35f, 0.55f) : new Color(slot != null ? slot.Danger : 0f, 0f, 0f, 0.25f);
            GUI.DrawTexture(inner, _px);
            GUI.color = unlit ? new Color(0.75f, 0.75f, 0.75f, 1f) : Color.white;

            // Four text lines per row: a header and three value lines.
            float pad = 4f * s;
            // At s = 1 a 112-high row has a 100-high inner rect after Expand by -6. That gives
            // lineH = (100 - 8) / 4 = 23, and the icon defaults to 27.6.
            float lineH = (inner.height - pad * 2f) / 4f;
            float by = inner.y + pad;

            float col = 18f * s;
            float row = lineH * 1.2f;

            // Icon size follows the measured height of one label when it fits the line.
            if (_left != null)
            {
                float measured = _left.CalcSize(new GUIContent("Ay")).y;
                if (measured >= 1f && measured < lineH) row = measured * 1.2f;
            }

            // The digit sits in an 18 × s column on the left, drawn even for empty rows.
            GUI.Label(new Rect(inner.x, inner.y, col, inner.height), digit.ToString(), _digit);

            if (slot == null) { GUI.color = stash; return; }

            // Bind the species icon if none is bound yet.
            if (slot.Head == null) SpeciesIcon.Assign(slot, slot.Species);

            float gutter = col;
            // Head and detail sprites share one square, centred vertically. The text gutter grows
            // by the icon width plus a small gap.
            if (slot.Head != null && row >= 1f)
            {
                float icon = row;
                float ix = inner.x + col;
                float iy = inner.y + (inner.height - icon) * 0.5f;
                DrawSprite(new Rect(ix, iy, icon, icon), slot.Head);
                DrawSprite(new Rect(ix, iy, icon, icon), slot.HeadDetail);
                gutter += icon + 2f * s;
            }

            float x = inner.x + gutter;
            float span = inner.xMax - x - 4f * s;
            if (span < 1f) span = 1f;
            float half = span * 0.5f;

            bool dead = slot.Body != null && !slot.Body.alive;
            // The right column is sized to fit TERMINATED so it does not change width when the
            // status changes, capped at 55% of the span.
            float nameW = _right.CalcSize(new GUIContent(Terminated)).x + 4f * s;
            if (nameW > span * 0.55f) nameW = span * 0.55f;

            // Text colour is set on the shared style before each group of labels, since the styles
            // carry state across rows.
            _left.normal.textColor = unlit ? new Color(0.75f, 0.75f, 0.75f, 1f) : slot.NameColor;
            Rect nameRow = new Rect(x, by, span - nameW, lineH);
            Label(nameRow, slot.Name, _left);
            if (dead) Strike(nameRow, slot.Name, unlit ? new Color(0.75f, 0.75f, 0.75f, 1f) : slot.NameColor, s);

            _right.normal.textColor = unlit ? new Color(0.75f, 0.75f, 0.75f, 1f) : _digit.normal.textColor;
            // Dead bodies show TERMINATED and a strike through the name. Otherwise the column
            // shows the open hint for this row's digit.
            Label(new Rect(x + span - nameW, by, nameW, lineH), dead ? Terminated : Bind.OpenText(digit), _right);

            _left.normal.textColor = unlit ? new Color(0.75f, 0.75f, 0.75f, 1f) : Color.white;
            _right.normal.textColor = _left.normal.textColor;

            if (unlit)
            {
                Label(new Rect(x, by + lineH * 1f, span - 4f, lineH), LostConnection, _left);
                Label(new Rect(x, by + lineH * 2f, span - 4f, lineH), LostConnection, _left);
                Label(new Rect(x, by + lineH * 3f, span - 4f, lineH), LostConnection, _left);
            }
            else
            {
                DrawMoodles(new Rect(x, by + lineH * 1f, half - 4f, lineH), slot);
                Label(new Rect(x + half, by + lineH * 1f, half - 4f, lineH), slot.Blood, _right);
                Label(new Rect(x, by + lineH * 2f, half - 4f, lineH), slot.Mood, _left);
                // Overflow so the consciousness line is not clipped.
                _right.clipping = TextClipping.Overflow;
                Label(new Rect(x, by + lineH * 2f, span - 4f, lineH), slot.Mind, _right);
                // _right is shared with other labels, so clipping is put back at once.
                _right.clipping = TextClipping.Clip;
                Label(new Rect(x, by + lineH * 3f, half - 4f, lineH), slot.Yap, _left);
                Label(new Rect(x + half, by + lineH * 3f, half - 4f, lineH), slot.Satiety, _right);
            }
            GUI.color = stash;
        }

        // Backgrounds first, then the icons above them.
        private void DrawMoodles(Rect area, Slot slot)
        {
            int n = slot.MoodleCount;
            if (n <= 0) return;

            if (n > 10) n = 10;

            // Icons are square and as tall as the line unless they would not fit. A 100-wide area
            // with 5 moodles gives cells of 20, so side is the smaller of line height and 20.
            float side = area.height;
            float cell = area.width / n;
            if (side > cell) side = cell;
            if (side < 1f) return;

            float top = area.y + (area.height - side) * 0.5f;
            // Icons are placed side apart from the left, so a short row leaves the rest of the
            // area empty.
            for (int i = 0; i < n; i++) DrawSprite(new Rect(area.x + i * side, top, side, side), slot.MoodleBack[i]);
            for (int i = 0; i < n; i++) DrawSprite(new Rect(area.x + i * side, top, side, side), slot.MoodleIcon[i]);
        }

        // Draws the sprite's own part of its atlas texture.
        private static void DrawSprite(Rect r, Sprite sprite)
        {
            if (sprite == null) return;

            Texture texture = sprite.texture;
            if (texture == null) return;

            Rect tex = sprite.textureRect;
            float w = texture.width;
            float h = texture.height;
            if (w <= 0f || h <= 0f) return;

            // UVs are the sprite's texture rect divided by the texture's size, so only that region
            // of a shared atlas is drawn.
            GUI.DrawTextureWithTexCoords(r, texture, new Rect(tex.x / w, tex.y / h, tex.width / w, tex.height / h));
        }

        /// <summary>
        /// Grows the rect by n on every side. A negative n shrinks it, as DrawSlot does with -6.
        /// </summary>
        private static Rect Expand(Rect r, float n)
        {
            r.xMin -= n;
            r.yMin -= n;
            r.xMax += n;
            r.yMax += n;
            return r;
        }

        private void Strike(Rect row, string text, Color color, float s)
        {
            if (_px == null || _left == null || string.IsNullOrEmpty(text)) return;

            // Only as wide as the drawn text, not the full rect.
            float wide = _left.CalcSize(new GUIContent(text)).x;
            if (wide > row.width) wide = row.width;
            if (wide < 1f) return;

            // The line is at least one pixel thick and centred on the row, and GUI.color is
            // restored afterwards.
            float t = Mathf.Max(1f, s);
            float y = row.y + (row.height - t) * 0.5f;
            Color c = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(new Rect(row.x, y, wide, t), _px);
            GUI.color = c;
        }


        // Empty strings are never drawn.
        private static void Label(Rect r, string text, GUIStyle style)
        {
            if (string.IsNullOrEmpty(text)) return;
            GUI.Label(r, text, style);
        }

        // Two-pixel white, grey and near-black rings; the inside stays transparent.
        private void EnsureFrame(int w, int h)
        {
            // Sizes below 8 are raised to 8 so the six-pixel border fits. The texture is rebuilt,
            // and the old one destroyed, only when the size changes.
            if (w < 8) w = 8;
            if (h < 8) h = 8;
            if (_frame != null && _frameW == w && _frameH == h) return;

            if (_frame != null) UnityEngine.Object.Destroy(_frame);

            Texture2D frame = new Texture2D(w, h, TextureFormat.RGBA32, false);
            Color32[] px = new Color32[w * h];
            Color32 light = new Color32(255, 255, 255, 255);
            Color32 outerRing = new Color32(107, 107, 107, 255);
            Color32 innerRing = new Color32(20, 20, 20, 255);
            Color32 clear = new Color32(0, 0, 0, 0);

            for (int y = 0; y < h; y++)
            {
                // ring is the pixel's distance to the nearest edge. For a 360-wide frame, x = 3 at
                // y = 50 gives ring 3, the grey band.
                int rb = y < h - 1 - y ? y : h - 1 - y;
                for (int x = 0; x < w; x++)
                {
                    int rl = x < w - 1 - x ? x : w - 1 - x;
                    int ring = rl < rb ? rl : rb;

                    Color32 c = clear;
                    if (ring < 2) c = light;
                    else if (ring < 4) c = outerRing;
                    else if (ring < 6) c = innerRing;

                    px[y * w + x] = c;
                }
            }

            frame.SetPixels32(px);
            frame.Apply(false, true);
            // Point filtering keeps the bands hard-edged when the texture is drawn at a
            // non-integer size.
            frame.filterMode = FilterMode.Point;
            frame.hideFlags = HideFlags.HideAndDontSave;

            _frame = frame;
            _frameW = w;
            _frameH = h;
        }
    }
}
