/*
 * Runs a modal dialog for handing Steam lobby hosting to another player, and injects a "Transfer
 * host..." button into the game's save/continue panel. The static entry points set the view and
 * fields on the single instance and call Render. Render destroys the whole canvas and rebuilds it
 * for the current view. Update polls LobbyHostTransfer and network state each frame to close stale
 * views, refresh progress text and enable or disable the injected exit button. Click handlers run
 * through Try, so an exception becomes an error line on a rebuilt dialog rather than escaping.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using CasualtiesTogetherUtils;

namespace Together
{
    internal sealed class HostTransferUI : CasualtiesTogetherSingleton
    {
        /// <summary>
        /// Only one view is built at a time; Closed means the canvas is hidden.
        /// </summary>
        private enum View { Closed, Players, Offer, Progress, Notice }
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this object; every
        /// static entry point returns early while it is null.
        /// </summary>
        private static HostTransferUI instance;
        private View view;
        /// <summary>
        /// atExit marks a dialog opened from the save/continue panel; copySave is the lobby
        /// checkbox state.
        /// </summary>
        private bool atExit, copySave;
        /// <summary>
        /// Zero-based page into the player list, four players per page.
        /// </summary>
        private int page;
        /// <summary>
        /// The offer fields are captured by ShowOffer; error is set by Try and shown on each Render
        /// until Open or ShowOffer clears it.
        /// </summary>
        private string offerToken, offerHost, error, noticeText;
        private LobbyHostTransfer.TransferMode offerMode;
        private GameObject canvas;
        private RectTransform panel;
        private TextMeshProUGUI statusLabel;
        private Button cancelButton, exitButton;
        /// <summary>
        /// The world whose save panel was searched; a different WorldGeneration.world restarts the
        /// search.
        /// </summary>
        private WorldGeneration buttonWorld;
        /// <summary>
        /// closeAt is a realtime deadline: 60 s after Open for the player list, 8 s after
        /// NotifyComplete for a notice; nextButtonSearch spaces button searches 0.5 s apart.
        /// </summary>
        private double closeAt, nextButtonSearch;
        private int buttonSearches;
        /// <summary>
        /// True only while the player list opened from the save/continue panel is showing.
        /// </summary>
        internal static bool SelectingAtExit => instance != null && instance.view == View.Players && instance.atExit;
        /// <summary>
        /// Based on canvas visibility rather than view, so it is false once Close hides the canvas.
        /// </summary>
        internal static bool IsModalOpen => instance != null && instance.canvas != null && instance.canvas.activeInHierarchy;

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            if (canvas != null) Destroy(canvas);
            if (instance == this) instance = null;
        }

        private void OnGUI()
        {
            // While the overlay is visible, every GUI pass reports a rect covering the whole
            // screen, matching the full-screen input shield.
            if (canvas != null && canvas.activeInHierarchy)
                UIBullshit.CheckCursorOverlap(new Rect(0f, 0f, Screen.width, Screen.height));
        }

        internal static void DrawLobbyAction()
        {
            // Only a Steam host in the main menu gets the lobby button.
            if (!Net.IsRunningSteam || !Net.IsHost || !Util.IsInMainMenu()) return;
            var previous = GUI.enabled;
            // The &= keeps any disabled state set by the caller; it is restored afterwards so
            // later IMGUI controls are unaffected.
            GUI.enabled &= !LobbyHostTransfer.Busy && ScavPlayer.AllPlayers.Count(p => p != null && !p.IsLocal) > 0;
            if (GUILayout.Button(LobbyHostTransfer.HasRequest ? "Host transfer status" : "Transfer host..."))
                Open(false);
            GUI.enabled = previous;
        }

        internal static void Open(bool layerExit)
        {
            if (instance == null) return;
            instance.atExit = layerExit;
            instance.page = 0;
            instance.error = null;
            // A pending request always opens the Progress view, whatever layerExit is.
            instance.view = LobbyHostTransfer.HasRequest ? View.Progress : View.Players;
            // Starts checked for the exit path, where the checkbox is never drawn and NextLayer
            // mode is used; in the lobby it starts unchecked.
            instance.copySave = layerExit;
            instance.closeAt = Time.realtimeSinceStartupAsDouble + 60.0;
            instance.Render();
        }

        internal static void ShowOffer(string token, string host, LobbyHostTransfer.TransferMode mode)
        {
            if (instance == null) return;
            instance.offerToken = token;
            instance.offerHost = host;
            instance.offerMode = mode;
            instance.view = View.Offer;
            instance.error = null;
            instance.Render();
        }

        internal static void NotifyComplete(string message)
        {
            if (instance == null) return;
            instance.noticeText = message;
            instance.view = View.Notice;
            instance.Render();
            // Update dismisses the notice once this deadline passes.
            instance.closeAt = Time.realtimeSinceStartupAsDouble + 8.0;
        }

        private void Update()
        {
            // An offer closes as soon as LobbyHostTransfer stops treating its token as current.
            if (view == View.Offer && !LobbyHostTransfer.IsCurrentOffer(offerToken)) Close();
            // The player list closes on lost hosting, timeout, or the wrong scene: the exit-panel
            // list needs a world, the lobby list needs the main menu.
            if (view == View.Players && (!Net.IsRunningSteam || !Net.IsHost || Time.realtimeSinceStartupAsDouble > closeAt ||
                (atExit ? !Util.IsInWorld() : !Util.IsInMainMenu()))) Close();
            if (view == View.Progress)
            {
                // Progress text and the cancel state are refreshed in place every frame without a
                // rebuild.
                if (statusLabel != null) statusLabel.text = LobbyHostTransfer.Status;
                if (cancelButton != null) cancelButton.interactable = LobbyHostTransfer.CanCancel;
                // Progress closes only once there is no request and nothing busy.
                if (!LobbyHostTransfer.HasRequest && !LobbyHostTransfer.Busy) Close();
            }
            if (view == View.Notice && Time.realtimeSinceStartupAsDouble > closeAt) Close();
            // Runs every frame in every view, including Closed.
            EnsureExitButton();
            if (exitButton != null)
            {
                // The exit button is usable only for a Steam host whose save is not being
                // preserved, in a known world where doPod is off and biomeDepth is not 10, with at
                // least one remote player.
                bool ready = Net.IsRunningSteam && Net.IsHost && !SavesystemPatch.PreserveSave &&
                    buttonWorld != null && !buttonWorld.doPod && buttonWorld.biomeDepth != 10;
                exitButton.interactable = ready && !LobbyHostTransfer.Busy && ScavPlayer.AllPlayers.Count(p => p != null && !p.IsLocal) > 0;
            }
        }

        private void Close()
        {
            // The canvas is only hidden here; the next Render destroys it.
            view = View.Closed;
            if (canvas != null) canvas.SetActive(false);
        }

        private void Try(Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                // Only the message is kept, and the dialog is rebuilt to show it.
                error = ex.Message;
                Render();
            }
        }

        private void Render()
        {
            // Until the UIManager templates exist nothing is built, and any existing canvas is
            // left as it is.
            if (UIManager.template_button == null || UIManager.template_label == null) return;
            // Everything is rebuilt, so statusLabel and cancelButton are replaced by new objects
            // in each Progress render.
            if (canvas != null) Destroy(canvas);
            canvas = new GameObject("Together Host Transfer", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvas.transform.SetParent(transform, false);
            var visual = canvas.GetComponent<Canvas>();
            visual.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above overlay canvases with lower orders.
            visual.sortingOrder = 32000;
            var scaler = canvas.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            // A stretched translucent Image behind the panel; as a raycast target it stops clicks
            // from reaching UI underneath.
            var shield = new GameObject("Input shield", typeof(RectTransform), typeof(Image));
            shield.transform.SetParent(canvas.transform, false);
            var shieldRect = (RectTransform)shield.transform;
            shieldRect.anchorMin = Vector2.zero;
            shieldRect.anchorMax = Vector2.one;
            shieldRect.offsetMin = shieldRect.offsetMax = Vector2.zero;
            shield.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.78f);
            // The offer panel is 80 units taller to fit the longer warning and its error line at
            // 675.
            var block = UIManager.CreateBlock(canvas.transform, "Transfer host dialog", new Vector2(760f, view == View.Offer ? 790f : 710f));
            panel = (RectTransform)block.transform;
            panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0.5f, 0.5f);
            panel.anchoredPosition = Vector2.zero;

            string title = view == View.Offer ? "Host transfer request" : view == View.Players
                ? (atExit ? "Transfer host and continue" : "Transfer lobby host") : view == View.Progress ? "Host transfer" : "Host transfer";
            // Labels and buttons are placed by top offset and height in panel units, here 22 and
            // 52.
            Label(title, 22f, 52f, 30f);
            if (view == View.Players) RenderPlayers();
            else if (view == View.Offer)
            {
                Label(offerHost + " would like you to become the host.", 87f, 74f, 25f);
                Label(LobbyHostTransfer.OfferWarning(offerMode), 166f, 350f, 20f);
                // Close runs only after AnswerOffer returns; if it throws, the offer stays open
                // with the error shown.
                AddButton(offerMode == LobbyHostTransfer.TransferMode.LobbyOnly ? "Accept hosting" : "Accept hosting and replace active save", 533f,
                    () => Try(() => { LobbyHostTransfer.AnswerOffer(offerToken, true); Close(); }));
                AddButton("Decline", 599f, () => Try(() => { LobbyHostTransfer.AnswerOffer(offerToken, false); Close(); }));
            }
            else if (view == View.Progress)
            {
                // These references let Update refresh the text and cancel state without a rebuild.
                statusLabel = Label(LobbyHostTransfer.Status, 100f, 180f, 27f);
                Label("Keep your game open until the transfer completes. Every player must reconnect before the expedition can resume.", 302f, 120f, 23f);
                cancelButton = AddButton("Cancel transfer", 443f, () => Try(() => { LobbyHostTransfer.Cancel(); Close(); }));
                AddButton("Close this window", 509f, Close);
            }
            else
            {
                Label(noticeText, 125f, 300f, 28f);
                AddButton("OK", 507f, Close);
            }
            // The error line sits below the last button: 675 in the offer view, 628 elsewhere.
            if (!string.IsNullOrEmpty(error)) Label(error, view == View.Offer ? 675f : 628f, 58f, 21f);
        }

        private void RenderPlayers()
        {
            if (atExit)
                Label("Choose the next host. Once they accept, this layer will continue and the expedition will resume automatically.", 80f, 90f, 23f);
            else
            {
                // A checkbox drawn as a button with an [X] or [ ] prefix; toggling rebuilds the
                // dialog so the prefix and the explanation below change.
                AddButton(((copySave ? "[X] " : "[ ] ") + "Send your MP save file to them?"), 82f, () =>
                {
                    copySave = !copySave;
                    Render();
                }).interactable = LobbyHostTransfer.HasSavedExpedition;
                Label(copySave ? "The recipient must accept replacing their active multiplayer save. A backup is kept." : "Transfer hosting only. The new host keeps their own saved expedition.", 150f, 70f, 22f);
            }
            // A snapshot of remote players with a nonzero SteamId, sorted by name.
            var players = ScavPlayer.AllPlayers.Where(p => p != null && !p.IsLocal && p.SteamId != 0UL).OrderBy(p => p.playerName).ToArray();
            // Rounds up to whole pages with a minimum of one: 5 players give (5+3)/4 = 2 pages, 0
            // players give 1.
            int pages = Math.Max(1, (players.Length + 3) / 4);
            // Clamps after players leave: page 1 with only 3 players left gives 1 page, so page
            // becomes 0.
            page = Math.Min(page, pages - 1);
            // Up to four rows, at tops 232, 293, 354 and 415.
            for (int i = 0; i < 4 && page * 4 + i < players.Length; i++)
            {
                // The SteamId and name are captured instead of the player object, and the click
                // looks the player up again by id; FirstOrDefault yields null if that player has
                // gone.
                var steam = players[page * 4 + i].SteamId;
                var name = players[page * 4 + i].playerName;
                AddButton("Transfer to " + name, 232f + i * 61f, () => Try(() =>
                {
                    var player = ScavPlayer.AllPlayers.FirstOrDefault(p => p != null && p.SteamId == steam);
                    var mode = atExit ? LobbyHostTransfer.TransferMode.NextLayer
                        : (copySave ? LobbyHostTransfer.TransferMode.LobbyWithSave : LobbyHostTransfer.TransferMode.LobbyOnly);
                    LobbyHostTransfer.Request(player, mode);
                    // Switches to Progress only when Request did not throw.
                    view = View.Progress;
                    Render();
                }));
            }
            if (players.Length == 0) Label("No other players are connected.", 250f, 80f, 25f);
            // Wraps with modulo: on page 2 of 2, the next click returns to page 1.
            if (pages > 1) AddButton($"Next players ({page + 1}/{pages})", 480f, () => { page = (page + 1) % pages; Render(); });
            AddButton("Back", 548f, Close);
        }

        /// <summary>
        /// Rich text is off so names and messages show literally; text wraps from the top-left
        /// corner.
        /// </summary>
        private TextMeshProUGUI Label(string text, float top, float height, float size)
        {
            var label = UIManager.CreateLabel(panel, text);
            label.richText = false;
            label.fontSize = size;
            label.enableAutoSizing = false;
            label.enableWordWrapping = true;
            label.alignment = TextAlignmentOptions.TopLeft;
            Place(label.rectTransform, top, height);
            return label;
        }

        private Button AddButton(string text, float top, Action action)
        {
            var button = UIManager.CreateButton(panel, text, null);
            // A fresh event replaces the template's listeners so only this action runs.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => action());
            var label = button.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null)
            {
                label.text = text;
                label.richText = false;
                label.fontSize = 23f;
                label.enableAutoSizing = false;
            }
            // Localizer components copied from the template are destroyed, leaving the text set
            // above as the label.
            foreach (var localizer in button.GetComponentsInChildren<UILocalizer>(true)) Destroy(localizer);
            Place((RectTransform)button.transform, top, 51f);
            return button;
        }

        private static void Place(RectTransform rect, float top, float height)
        {
            // Stretches across the panel's top edge, inset 24 units on each side (sizeDelta -48),
            // with a fixed height and its top edge placed `top` units down.
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = new Vector2(-48f, height);
            rect.anchoredPosition = new Vector2(0f, -top);
        }

        private void EnsureExitButton()
        {
            var world = WorldGeneration.world;
            if (world == null)
            {
                // Leaving the world drops the button reference and resets the search.
                buttonWorld = null;
                exitButton = null;
                buttonSearches = 0;
                return;
            }
            if (buttonWorld != world)
            {
                buttonWorld = world;
                exitButton = null;
                buttonSearches = 0;
                nextButtonSearch = 0.0;
            }
            // A button already found for this world is reused without searching again.
            if (buttonWorld == world && exitButton != null) return;
            if (world.savePanel == null || !Net.IsHost || !Net.IsRunningSteam) return;
            // At most 20 attempts, 0.5 s apart, per world (about ten seconds); a warning is logged
            // once after the last one fails.
            if (Time.realtimeSinceStartupAsDouble < nextButtonSearch || buttonSearches >= 20) return;
            nextButtonSearch = Time.realtimeSinceStartupAsDouble + 0.5;
            buttonSearches++;
            exitButton = AttachExitButton(world.savePanel);
            if (exitButton == null && buttonSearches == 20)
                Plugin.log.LogWarning("[LobbyTransfer] Could not locate native save/continue buttons; layer-exit host transfer is unavailable.");
        }

        internal static Button AttachExitButton(GameObject savePanel)
        {
            // Lookup by name keeps repeated calls from adding a second button.
            var existing = savePanel.GetComponentsInChildren<Button>(true).FirstOrDefault(b => b.name == "Together_TransferHostAtExit");
            if (existing != null) return existing;
            var buttons = savePanel.GetComponentsInChildren<Button>(true);
            // The native buttons are found by the method names of their persistent listeners, not
            // by object names.
            var continueButton = buttons.FirstOrDefault(b => HasAction(b, "ContinueRun"));
            var saveButton = buttons.FirstOrDefault(b => HasAction(b, "SaveAndExit"));
            if (continueButton == null || saveButton == null) return null;
            // The button goes beside the continue button, under the same parent, and copies its
            // anchors, size, position and scale.
            var transfer = UIManager.CreateButton(continueButton.transform.parent, "Transfer host...", null);
            transfer.name = "Together_TransferHostAtExit";
            transfer.onClick = new Button.ButtonClickedEvent();
            transfer.onClick.AddListener(() => Open(true));
            var rect = (RectTransform)transfer.transform;
            var source = (RectTransform)continueButton.transform;
            rect.anchorMin = source.anchorMin;
            rect.anchorMax = source.anchorMax;
            rect.pivot = source.pivot;
            rect.sizeDelta = source.sizeDelta;
            rect.anchoredPosition = source.anchoredPosition;
            rect.localScale = source.localScale;
            // Buttons are rearranged only when both share a parent and no LayoutGroup controls
            // positions there.
            if (continueButton.transform.parent == saveButton.transform.parent &&
                continueButton.transform.parent.GetComponent<LayoutGroup>() == null)
            {
                ArrangeExitButtons((RectTransform)saveButton.transform, source, rect);
            }
            return transfer;
        }

        private static bool HasAction(Button button, string method)
        {
            // Only persistent listeners set in the inspector are checked; listeners added at
            // runtime never match.
            for (int i = 0; i < button.onClick.GetPersistentEventCount(); i++)
                if (button.onClick.GetPersistentMethodName(i) == method) return true;
            return false;
        }

        internal static void ArrangeExitButtons(RectTransform save, RectTransform continuation, RectTransform transfer)
        {
            // The buttons are laid out along the axis where they are farther apart; a tie counts
            // as horizontal.
            bool horizontal = Mathf.Abs(save.anchoredPosition.x - continuation.anchoredPosition.x) >=
                Mathf.Abs(save.anchoredPosition.y - continuation.anchoredPosition.y);
            // Sorted left to right or top to bottom; y is negated because it grows upward.
            var originals = new[] { save, continuation }.OrderBy(r => horizontal ? r.anchoredPosition.x : -r.anchoredPosition.y).ToArray();
            // The span from the first button's edge to the second's center, plus the first
            // button's size, minus two 8-unit gaps, split three ways: centers at x = -150 and 150
            // with width 200 give (300 + 200 - 16) / 3 ≈ 161.3.
            float spacing = (horizontal
                ? Mathf.Abs(originals[1].anchoredPosition.x - originals[0].anchoredPosition.x) + originals[0].rect.width
                : Mathf.Abs(originals[1].anchoredPosition.y - originals[0].anchoredPosition.y) + originals[0].rect.height) - 16f;
            spacing /= 3f;
            // The leading edge of the first button: in that example, -150 - 200 * 0.5 = -250.
            float start = horizontal
                ? originals[0].anchoredPosition.x - originals[0].rect.width * originals[0].pivot.x
                : originals[0].anchoredPosition.y + originals[0].rect.height * (1f - originals[0].pivot.y);
            var buttons = new[] { originals[0], originals[1], transfer };
            for (int i = 0; i < buttons.Length; i++)
            {
                // Only the size along the layout axis changes; the other axis keeps its size.
                buttons[i].SetSizeWithCurrentAnchors(horizontal ? RectTransform.Axis.Horizontal : RectTransform.Axis.Vertical, spacing);
                var position = buttons[i].anchoredPosition;
                // Each slot starts spacing + 8 after the previous one, shifted by the pivot: in
                // the example the centers land at about -169.3, 0 and 169.3.
                if (horizontal)
                    position.x = start + i * (spacing + 8f) + spacing * buttons[i].pivot.x;
                else
                    position.y = start - i * (spacing + 8f) - spacing * (1f - buttons[i].pivot.y);
                buttons[i].anchoredPosition = position;
            }
        }
    }
}
