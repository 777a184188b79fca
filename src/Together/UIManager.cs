/*
 * Builds the mod's menu UI on top of the game's own pre-run menu. On menu load it finds the game
 * canvas, creates a separate overlay canvas that copies its scaling, and collects a few named
 * sprites. It also clones the game's run-settings Cancel button into a hidden template that every
 * later button and label is cloned from. It then adds the multiplayer menu button, and the link
 * button when that flag is set. The static helpers share that template, the sprites and the canvas
 * fields, so they only work after a successful `ScrapeAssets`. `Update` keeps retrying the menu
 * setup twice a second until the button exists, and shows the pause text while the server has
 * gameplay paused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using System.Runtime.CompilerServices;
using Steamworks;
using UnityEngine.Events;
using CasualtiesTogetherUtils;
using CasualtiesTogether;
using TMPro;
using Unity.VisualScripting;

namespace Together
{
    public class UIManager : CasualtiesTogetherSingleton
    {
        /// <summary>
        /// Set by the constructor. `OnMainMenuLoad` uses it as the target of its closing
        /// `SendMessage`, so an instance must be built before that call.
        /// </summary>
        private static UIManager main;

        public UIManager() : base()
        {
            main = this;
        }

        public static PreRunScript PreRunScript { get { return global::PreRunScript.instance; } }
        /// <summary>
        /// The game's RunSettings panel, found in `ScrapeAssets`. The multiplayer button hides it
        /// when it opens or closes the mod menu.
        /// </summary>
        public static GameObject? runSettingsMenu = null;
        /// <summary>
        /// Sprite names looked up by `ScrapeAssets`. Each match is stored in `ui_sprites` under the
        /// name listed here, even when it was only found by a partial match.
        /// </summary>
        static private string[] sprites_to_find =
            [
                "uiBlock",
                "uiBlockMini",
                "uiBlockNano",
                "uiBlockSmall",
                "UICheckMark",
                "uicursor",
                "uicursorpressed",
                "UIElement8px",
                "UIFoldoutClosed",
                "UIFoldoutOpened",
                "uigradientblack",
                "uiPoint",
                "userbarfill",
                "whitesquare"
            ];
        /// <summary>
        /// Filled by `ScrapeAssets`. A name stays absent when no loaded sprite matches it, so read
        /// it with `TryGetValue`.
        /// </summary>
        public static Dictionary<string, Sprite> ui_sprites = [];
        public static GameObject MP_MENU_BUTTON = null;
        public static GameObject MP_LINK_BUTTON = null;
        public static GameObject modPauseTextObj = null;

        /// <summary>
        /// The overlay canvas object, made once by `CreateModCanvas` and kept across scene loads.
        /// The button template is parented under it.
        /// </summary>
        public static GameObject modCanvasObj;
        public static Canvas SeparateCanvas;
        public static Canvas GameCanvas = null;
        /// <summary>
        /// Starts at 1920x1080 and is replaced by the game scaler's reference resolution when the
        /// overlay canvas is created.
        /// </summary>
        public static Vector2 ReferenceResolution = new Vector2(1920, 1080);
        /// <summary>
        /// Taken from the "uiBlockSmall" sprite, or from "uiBlock" when that one is missing. Stays
        /// null if neither is found.
        /// </summary>
        public static Sprite? uiBlockSmall = null;
        public static Sprite? uiBlockNano = null;
        /// <summary>
        /// An inactive clone of the game's Cancel button, stretched to fill its parent. All button
        /// and label factories clone it, so they fail while it is null.
        /// </summary>
        public static GameObject? template_button = null;
        /// <summary>
        /// The text child inside `template_button`. Cloning it gives a bare label with no button or
        /// background.
        /// </summary>
        public static GameObject? template_label = null;
        /// <summary>
        /// Nothing in this class sets it to true, so the link-button block in `OnMainMenuLoad` runs
        /// only if this initial value is changed.
        /// </summary>
        static private bool CreateLinkButton = false;
        /// <summary>
        /// `RectOffset` is a class, so the `default` padding is null and gets replaced by 4 on
        /// every side. Width expansion follows `controlWidth`, while height never expands, so
        /// children keep their own heights stacked top to bottom.
        /// </summary>
        public static VerticalLayoutGroup AddVerticalLayout(in GameObject go, int spacing = 4, RectOffset padding = default, bool controlWidth = true, bool controlHeight = false)
        {
            VerticalLayoutGroup a = go.AddComponent<VerticalLayoutGroup>();
            a.spacing = spacing;
            a.padding = padding != default ? padding : new RectOffset(4, 4, 4, 4);
            a.childControlWidth = controlWidth;
            a.childControlHeight = controlHeight;
            a.childForceExpandWidth = controlWidth;
            a.childForceExpandHeight = false;
            return a;
        }
        /// <summary>
        /// This mirrors `AddVerticalLayout` on the other axis. By default it controls and expands
        /// child heights, but leaves widths to the children.
        /// </summary>
        public static HorizontalLayoutGroup AddHorizontalLayout(in GameObject go, int spacing = 4, RectOffset padding = default, bool controlWidth = false, bool controlHeight = true)
        {
            HorizontalLayoutGroup a = go.AddComponent<HorizontalLayoutGroup>();
            a.spacing = spacing;
            a.padding = padding != default ? padding : new RectOffset(4, 4, 4, 4);
            a.childControlWidth = controlWidth;
            a.childControlHeight = controlHeight;
            a.childForceExpandWidth = false;
            a.childForceExpandHeight = controlHeight;
            return a;
        }
        /// <summary>
        /// A negative size means "leave as is". For example, `SetPreferredSize(go, 200)` sets only
        /// `preferredWidth` to 200 and keeps any preferred height already on the element.
        /// </summary>
        public static LayoutElement SetPreferredSize(in GameObject go, float width = -1f, float height = -1f)
        {
            LayoutElement layoutElement = go.GetOrAddComponent<LayoutElement>();
            if (width >= 0)
            {
                layoutElement.preferredWidth = width;
            }
            if (height >= 0)
            {
                layoutElement.preferredHeight = height;
            }
            return layoutElement;
        }
        /// <summary>
        /// Makes a bare sliced-image block. It copies the layer from `template_button`, so the
        /// template must already exist. A null parent leaves the block at the scene root.
        /// </summary>
        public static void CreateBlock(in Component parent, in string name, out GameObject go, out RectTransform rt, out Image image)
        {
            go = new GameObject("UI_BLOCK_" + name);
            if (parent != null)
            {
                go.transform.SetParent(parent.transform, false);
            }
            // Copying the layer keeps the block in the same rendering and raycast layer as the
            // cloned buttons.
            go.layer = template_button.layer;
            rt = go.AddComponent<RectTransform>();
            image = go.AddComponent<Image>();
            image.type = Image.Type.Sliced;
            image.sprite = uiBlockNano;
        }
        /// <summary>
        /// `size` goes into `sizeDelta`. With the default anchors that is the block's width and
        /// height in canvas units. The alpha is applied to the image's current colour and keeps its
        /// RGB.
        /// </summary>
        public static GameObject CreateBlock(in Component parent, in string name, Vector2 size, float alpha = 1f)
        {
            CreateBlock(in parent, in name, out GameObject go, out RectTransform rt, out Image image);
            rt.sizeDelta = size;
            image.color = image.color.WithAlpha(alpha);
            return go;
        }
        public static void CreateButton(in Component parent, in string label, in string tooltip, in string tooltip_desc, out GameObject button_go, out TextMeshProUGUI text, out RectTransform rt, out Button button)
        {
            CreateButton(in parent, in label, in tooltip, in tooltip_desc, out button_go, out text, out rt, out button, out _);
        }
        /// <summary>
        /// The clone starts inactive because the template is kept inactive, so it must be switched
        /// on here. The label passed in is used both as part of the object name and as the language
        /// key for the visible text.
        /// </summary>
        public static void CreateButton(in Component parent, in string label, in string tooltip, in string tooltip_desc, out GameObject button_go, out TextMeshProUGUI text, out RectTransform rt, out Button button, out Image image)
        {
            button_go = GameObject.Instantiate(template_button.gameObject, parent != null ? parent.transform : null, false);
            button_go.SetActive(true);
            button_go.name = "UI_BUTTON_" + label;
            // The parent may be hidden (the layer-finish panel), so the label is found on inactive objects too.
            text = button_go.GetComponentInChildren<TextMeshProUGUI>(true);
            rt = button_go.GetComponent<RectTransform>();
            button = button_go.GetComponent<Button>();
            image = button_go.GetComponent<Image>();
            // The label argument is run through translation here, so callers pass a language key
            // rather than display text.
            SetUITooltip(in text, in label, in tooltip, in tooltip_desc, true);
        }
        /// <summary>
        /// The caller's action is wrapped in a runtime listener. A null action gives a button that
        /// does nothing when clicked.
        /// </summary>
        public static Button CreateButton(in Component parent, in string label, Action onClick, in string tooltip = default, in string tooltip_desc = default)
        {
            CreateButton(in parent, in label, in tooltip, in tooltip_desc, out GameObject button_go, out TextMeshProUGUI text, out RectTransform rt, out Button button);
            if (onClick != null)
            {
                button.onClick.AddListener(() =>
                {
                    onClick();
                });
            }
            return button;
        }
        public static void CreateLabelWithBackground(in Component parent, in string label, in string tooltip, in string tooltip_desc, out GameObject go, out TextMeshProUGUI text, out RectTransform rt)
        {
            CreateLabelWithBackground(in parent, in label, in tooltip, in tooltip_desc, out go, out text, out rt, out _);
        }
        /// <summary>
        /// This builds a cloned button with its `Button` component removed, so the result has the
        /// button's background and text but reacts to no clicks. Unlike `CreateButton`, the text
        /// search here skips inactive children.
        /// </summary>
        public static void CreateLabelWithBackground(in Component parent, in string label, in string tooltip, in string tooltip_desc, out GameObject go, out TextMeshProUGUI text, out RectTransform rt, out Image image)
        {
            go = GameObject.Instantiate(template_button.gameObject, parent != null ? parent.transform : null, false);
            go.SetActive(true);
            go.name = "UI_LABELBG_" + label;
            text = go.GetComponentInChildren<TextMeshProUGUI>();
            rt = go.GetComponent<RectTransform>();
            image = go.GetComponent<Image>();
            // `Destroy` takes effect at the end of the frame, so the component still exists on the
            // returned object for the rest of this frame.
            GameObject.Destroy(go.GetComponent<Button>());
            SetUITooltip(in text, in label, in tooltip, in tooltip_desc, true);
        }
        /// <summary>
        /// This clones only the template's text object, so the returned text is the root's own
        /// `TextMeshProUGUI` rather than a child's.
        /// </summary>
        public static void CreateLabel(in Component parent, in string label, in string tooltip, in string tooltip_desc, out GameObject go, out TextMeshProUGUI text, out RectTransform rt)
        {
            go = GameObject.Instantiate(template_label.gameObject, parent != null ? parent.transform : null, false);
            go.SetActive(true);
            go.name = "UI_LABEL_" + label;
            text = go.GetComponent<TextMeshProUGUI>();
            rt = go.GetComponent<RectTransform>();
            SetUITooltip(in text, in label, in tooltip, in tooltip_desc, true);
        }
        public static TextMeshProUGUI CreateLabel(in Component parent, in string label, in string tooltip = default, in string tooltip_desc = default)
        {
            CreateLabel(in parent, in label, in tooltip, in tooltip_desc, out GameObject go, out TextMeshProUGUI text, out RectTransform rt);
            return text;
        }
        /// <summary>
        /// Sets the visible text and rebuilds the tooltip from scratch. When both tooltip strings
        /// are null or empty, any tooltip copied from the template is removed. Otherwise each empty
        /// part is cleared to "". Each filled part gets a translated display string and a locale
        /// key prefixed with "casualtiestogether_". For example, tooltip "x" gives `localeName`
        /// "casualtiestogether_x".
        /// </summary>
        public static void SetUITooltip(in TextMeshProUGUI text, in string label, in string tooltip, in string tooltip_desc, bool translate = true)
        {
            text.text = translate ? Lang.GetNoError(label) : label;
            if (string.IsNullOrEmpty(tooltip) && string.IsNullOrEmpty(tooltip_desc))
            {
                if (text.TryGetComponent(out UITooltip tip))
                {
                    GameObject.Destroy(tip);
                }
            }
            else
            {
                UITooltip tip = text.GetOrAddComponent<UITooltip>();
                // The display strings are filled in directly below, and `skipLocale` is set to
                // true for all of them.
                tip.skipLocale = true;
                if (string.IsNullOrEmpty(tooltip))
                {
                    tip.tipName = "";
                    tip.localeName = "";
                }
                else
                {
                    tip.tipName = translate ? Lang.GetNoError(tooltip) : tooltip;
                    tip.localeName = "casualtiestogether_" + tooltip;
                }
                if (string.IsNullOrEmpty(tooltip_desc))
                {
                    tip.tipDesc = "";
                    tip.localeDesc = "";
                }
                else
                {
                    tip.tipDesc = translate ? Lang.GetNoError(tooltip_desc) : tooltip_desc;
                    tip.localeDesc = "casualtiestogether_" + tooltip_desc;
                }
            }
            // Any `UILocalizer` carried over from the cloned game object is removed, so the text
            // set above is the one that stays on this element.
            if (text.TryGetComponent(out UILocalizer loc))
            {
                GameObject.Destroy(loc);
            }
        }
        /// <summary>
        /// Unlike the other factories, this one has no null check, so `parent` must not be null.
        /// </summary>
        public static RectTransform CreateRect(in Component parent, in string name = "rect")
        {
            var go = new GameObject(name, [typeof(RectTransform)]);
            go.transform.SetParent(parent.transform, false);
            return go.GetComponent<RectTransform>();
        }
        /// <summary>
        /// Ends up in one of three states: sprites cached, the RunSettings panel found, and the
        /// button template built once. Each lookup only fills what it finds. A sprite search error
        /// is logged and the method goes on, so the template can still be built without sprites.
        /// </summary>
        public static void ScrapeAssets()
        {
            try
            {
                var sprites = Resources.FindObjectsOfTypeAll<Sprite>();
                foreach (var spritename in sprites_to_find)
                {
                    // An exact name match is preferred. Only if none exists is the first sprite
                    // whose name contains the wanted name used. So "uiBlock" could resolve to a
                    // longer name such as "uiBlockSmall" when no sprite is named exactly
                    // "uiBlock".
                    Sprite sprite = sprites.FirstOrDefault((f) => { return f.name == spritename; });
                    if (sprite == null)
                    {
                        sprite = sprites.FirstOrDefault((f) => { return f.name.Contains(spritename); });
                        if (sprite == null)
                        {
                            if (log.verbose)
                                Plugin.log.LogWarning($"\"{spritename}\" wasnt found !!!!!!!!!!!!");
                            continue;
                        }
                        else
                        {
                            if (log.verbose)
                                Plugin.log.LogWarning($"\"{spritename}\" was found through Contains: \"{sprite.name}\"");
                        }
                    }
                    else
                    {
                        if (log.verbose)
                            Plugin.log.LogInfo($"SPRITE SEARCH: \"{spritename}\" was found.");
                    }
                    ui_sprites[spritename] = sprite;
                }
            }
            catch (Exception e)
            {
                log.error($"ASSET SEARCH 1 {e}");
            }

            // The `||` stops at the first hit, so "uiBlock" is used only when "uiBlockSmall" was
            // not found.
            if (ui_sprites.TryGetValue("uiBlockSmall", out Sprite a) || ui_sprites.TryGetValue("uiBlock", out a))
            {
                uiBlockSmall = a;
            }
            if (ui_sprites.TryGetValue("uiBlockNano", out Sprite b))
            {
                uiBlockNano = b;
            }

            GetPrerunScriptAndCanvas();
            if (PreRunScript != null)
            {
                Transform t_settings = PreRunScript.transform.Find("RunSettings");
                if (t_settings != null)
                {
                    runSettingsMenu = t_settings.gameObject;
                }
                // The template is built only once. Later menu loads reuse it even though the
                // game's menu objects are rebuilt.
                if (template_button == null)
                {

                    try
                    {
                        Transform b3 = PreRunScript.transform.Find("RunSettings/Presets/Cancel");
                        if (b3 != null)
                        {
                            // The template is parented under the mod canvas. `OnMainMenuLoad`
                            // calls `CreateModCanvas` before this method, so that canvas exists by
                            // then.
                            template_button = GameObject.Instantiate(b3.gameObject, modCanvasObj.transform, false);
                            template_button.name = "MAIN_BUTTON";
                            var button = template_button.GetComponent<Button>();
                            var label = button.GetComponentInChildren<TMP_Text>(true);
                            label.color = Color.white;
                            template_label = label.gameObject;
                            // `RemoveAllListeners` only clears listeners added at runtime. The
                            // listener set in the editor at index 0 has to be switched off
                            // separately, or clones would still run the Cancel action. If that
                            // call throws, the catch below logs it, and the template keeps
                            // whatever state it reached by then.
                            button.onClick.RemoveAllListeners();
                            button.onClick.SetPersistentListenerState(0, UnityEventCallState.Off);
                            RectTransform rectTransform = button.GetComponent<RectTransform>();
                            // Anchoring at zero and one with zero offsets makes each clone fill
                            // its parent rect until the caller changes the anchors, as the
                            // multiplayer button does.
                            rectTransform.anchoredPosition = new Vector2(0f, 0f);
                            rectTransform.anchorMin = Vector2.zero;
                            rectTransform.anchorMax = Vector2.one;
                            rectTransform.offsetMin = Vector2.zero;
                            rectTransform.offsetMax = Vector2.zero;
                            template_button.SetActive(false);
                        }
                    }
                    catch (Exception e)
                    {
                        log.error($"RUNSETTINGS SEARCH 1 {e}");
                    }
                }
            }
        }

        /// <summary>
        /// Reads the Canvas from the game's `PreRunScript` instance. When that instance is null,
        /// `GameCanvas` keeps whatever value it had before.
        /// </summary>
        public static void GetPrerunScriptAndCanvas()
        {
            if (PreRunScript != null)
            {
                GameCanvas = PreRunScript.GetComponent<Canvas>();
            }
        }
        /// <summary>
        /// Runs only while `modCanvasObj` is null and needs `GameCanvas` set. The scaler, rect and
        /// canvas settings are copied from the game canvas so mod UI laid out in the same reference
        /// units scales the same way.
        /// </summary>
        static void CreateModCanvas()
        {
            if (modCanvasObj == null)
            {
                modCanvasObj = new GameObject("CasualtiesTogetherUICanvas");
                // `HideAndDontSave` keeps the object out of the hierarchy view and out of saved
                // scenes. Together with `DontDestroyOnLoad` below, the canvas survives scene
                // changes and is created only once.
                modCanvasObj.hideFlags = HideFlags.HideAndDontSave;
                modCanvasObj.layer = GameCanvas.gameObject.layer;
                SeparateCanvas = modCanvasObj.GetOrAddComponent<Canvas>();
                var ray = modCanvasObj.GetOrAddComponent<GraphicRaycaster>();
                var rect = modCanvasObj.GetOrAddComponent<RectTransform>();
                var scl = modCanvasObj.GetOrAddComponent<CanvasScaler>();
                var gameScaler = GameCanvas.GetComponent<CanvasScaler>();
                scl.referenceResolution = gameScaler.referenceResolution;
                ReferenceResolution = gameScaler.referenceResolution;
                scl.fallbackScreenDPI = gameScaler.fallbackScreenDPI;
                scl.dynamicPixelsPerUnit = gameScaler.dynamicPixelsPerUnit;
                scl.referencePixelsPerUnit = gameScaler.referencePixelsPerUnit;
                scl.physicalUnit = gameScaler.physicalUnit;
                scl.scaleFactor = gameScaler.scaleFactor;
                scl.screenMatchMode = gameScaler.screenMatchMode;
                scl.uiScaleMode = gameScaler.uiScaleMode;
                var gameRect = GameCanvas.GetComponent<RectTransform>();
                rect.anchoredPosition = gameRect.anchoredPosition;
                rect.anchorMax = gameRect.anchorMax;
                rect.anchorMin = gameRect.anchorMin;
                rect.offsetMin = gameRect.offsetMin;
                rect.offsetMax = gameRect.offsetMax;
                rect.localScale = gameRect.localScale;
                // A sorting order 10 higher than the game canvas draws the mod UI on top of it.
                SeparateCanvas.sortingOrder = GameCanvas.sortingOrder + 10;
                SeparateCanvas.renderMode = GameCanvas.renderMode;
                SeparateCanvas.scaleFactor = GameCanvas.scaleFactor;
                SeparateCanvas.additionalShaderChannels = GameCanvas.additionalShaderChannels;
                // The overlay is placed two siblings before the game canvas, clamped at 0. For
                // example, a game canvas at index 5 puts the overlay at 3, and one at index 1 puts
                // it at 0.
                modCanvasObj.transform.SetSiblingIndex(Mathf.Max(0, GameCanvas.transform.GetSiblingIndex() - 2));
                GameObject.DontDestroyOnLoad(modCanvasObj);
            }
        }
        /// <summary>
        /// The order of steps matters. It needs the game canvas, or it returns. Then it builds the
        /// overlay canvas, then scrapes assets, because the template is parented to the overlay.
        /// Only after that can the buttons be cloned. `Update` calls it again while the menu button
        /// is still missing, so each step checks for work already done.
        /// </summary>
        public static void OnMainMenuLoad()
        {
            GetPrerunScriptAndCanvas();
            if (GameCanvas == null)
            {
                return;
            }

            CreateModCanvas();

            ScrapeAssets();
            if (CreateLinkButton)
            {
                if (MP_LINK_BUTTON == null)
                {
                    try
                    {
                        // The clone is taken from the credits panel's TranslationRepo entry. It is
                        // placed at the Credits sibling index and shifted to x = 50, keeping its
                        // original y.
                        Transform credits = PreRunScript.transform.Find("Credits");
                        Transform t_creditsupdates = PreRunScript.transform.Find("Credits/TranslationRepo");
                        if (t_creditsupdates != null)
                        {
                            MP_LINK_BUTTON = GameObject.Instantiate(t_creditsupdates.gameObject, PreRunScript.transform, false).gameObject;
                            MP_LINK_BUTTON.name = "MAIN_BUTTON_LINK";

                            var rt_LINK = MP_LINK_BUTTON.GetComponent<RectTransform>();
                            rt_LINK.anchoredPosition = new Vector2(50f, rt_LINK.anchoredPosition.y);
                            rt_LINK.SetSiblingIndex(credits.GetSiblingIndex());

                            var uitooltip = MP_LINK_BUTTON.GetComponent<UITooltip>();
                            uitooltip.localeName = "casualtiestogether_mainmenu_mp_button_tooltip";
                            uitooltip.skipLocale = true;
                            uitooltip.tipName = Lang.Get("mainmenu_mp_button_tooltip", false);

                            var img = MP_LINK_BUTTON.GetComponent<UnityEngine.UI.Image>();
                            img.sprite = CoopModAssets.mpmod_icon;
                            img.color = Color.green;

                            var btn = MP_LINK_BUTTON.GetComponent<UnityEngine.UI.Button>();
                            btn.onClick.RemoveAllListeners();
                            btn.onClick.SetPersistentListenerState(0, UnityEventCallState.Off);
                            // The click opens an external page when the mod menu object is
                            // missing, when the menu is already open on the about tab, or when the
                            // console is open. Otherwise it opens the mod menu on the about tab.
                            btn.onClick.AddListener(() =>
                            {
                                if (UIBullshit.main == null || (UIMainMenu.IsOpen() && UIMainMenu.current_tab == UIMainMenu.menutab_about) || Con.IsConsoleOpen())
                                {
                                    PreRunScript.OpenURL("https://mods.example/coop-mod");
                                }
                                else
                                {
                                    UIMainMenu.SetOpen(true);
                                    UIMainMenu.current_tab = UIMainMenu.menutab_about;
                                }
                            });
                        }
                        else
                            log.error($"BUTTON SEARCH MAIN_BUTTON_LINK not found");

                    }
                    catch (Exception e)
                    {
                        log.error($"BUTTON SEARCH 1 {e}");
                    }
                }
            }
            // The button is made once. On later loads only the skin button is re-aligned, in the
            // else branch.
            if (MP_MENU_BUTTON == null)
            {
                try
                {
                    if (PreRunScript != null)
                    {
                        Transform credits = PreRunScript.transform.Find("Credits");

                        RectTransform rt_par = PreRunScript.GetComponent<RectTransform>();

                        if (template_button != null)
                        {
                            // `CreateButton` builds the button from `template_button`, so this
                            // runs only when the template was found. If it was not, the button
                            // stays null and `Update` will try again.
                            UIManager.CreateButton(PreRunScript, "mainmenu_mainbutton", null, null, out MP_MENU_BUTTON, out var text, out var rt, out var btn, out var img);

                            if (credits != null)
                            {
                                // Taking the Credits index moves Credits one place later. The new
                                // button is then drawn before Credits, which can cover it. Without
                                // Credits, the index is set to the parent's child count, which
                                // puts the button last.
                                rt.SetSiblingIndex(credits.GetSiblingIndex());
                            }
                            else
                            {
                                rt.SetSiblingIndex(rt_par.childCount);
                            }
                            rt.pivot = new Vector2(0.5f, 1);

                            // With an offset of 0.135, the anchors span 0.365 to 0.635 of the
                            // parent's width and 0.005 to 0.09 of its height. The zero offsets
                            // make the button fill exactly that box, centred near the bottom.
                            float offset = 0.135f;
                            rt.anchorMin = new Vector2(0.5f - offset, 0.005f);
                            rt.anchorMax = new Vector2(0.5f + offset, 0.09f);

                            rt.offsetMin = Vector2.zero;
                            rt.offsetMax = Vector2.zero;

                            btn.onClick.AddListener(() =>
                            {
                                // If the core library is not loaded, each click only reapplies the
                                // disabled button state and does not open the menu.
                                if (!UIMainMenu.CoreLibLoaded)
                                {
                                    UIMainMenu.ApplyMpMenuButton(false);
                                    return;
                                }
                                // This toggles the mod menu and hides the game's RunSettings
                                // panel, so the two panels do not stay open at once.
                                UIMainMenu.SetOpen(!UIMainMenu.mainmenu_open);
                                if (runSettingsMenu != null)
                                    runSettingsMenu.SetActive(false);
                            });

                            if (!UIMainMenu.CoreLibLoaded)
                            {
                                UIMainMenu.ApplyMpMenuButton(false);
                            }

                            log.l("MP menu button created");

                            // The `Vector2` widens to the `Vector4` padding as (4, 4, 0, 0).
                            img.raycastPadding = Vector2.one * 4;
                            img.sprite = uiBlockSmall;
                            try
                            {
                                // The skin menu button is aligned after the multiplayer button's
                                // rect is final. A failure there is logged on its own, so the
                                // button just created is still kept.
                                SkinMenuUI.AlignMenuButtonBesideMp();
                            }
                            catch (Exception ex)
                            {
                                log.error($"Skin menu button align: {ex}");
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    log.error($"CREATING MENU BUTTONS {e}");
                }
            }
            else
            {
                try
                {
                    SkinMenuUI.AlignMenuButtonBesideMp();
                }
                catch (Exception ex)
                {
                    log.error($"Skin menu button align: {ex}");
                }
            }
            // With `DontRequireReceiver`, nothing is logged when no component on the singleton's
            // object has a method of this name.
            main.SendMessage("UIManager_OnMainMenuLoad", SendMessageOptions.DontRequireReceiver);

        }
        /// <summary>
        /// Any time scale under 0.00501 counts as paused. For example, 0.005 counts and 0.01 does
        /// not. The pause and main menus are excluded, so their own time stop does not show the
        /// server pause text.
        /// </summary>
        public static bool IsServerGameplayPaused => !Util.IsInPauseMenuOrMainMenu() && Mathf.Abs(Time.timeScale) < 0.00501f;
        /// <summary>
        /// The unscaled time before which no new menu setup retry may start.
        /// </summary>
        float _nextMenuButtonTry = 0f;
        void Update()
        {
            if(modPauseTextObj != null)
            {
                modPauseTextObj.SetActive(IsServerGameplayPaused);
            }

            // Unscaled time keeps the half-second retry running even while the time scale is zero.
            // The retry also stops once a world is loaded, since the menu button belongs to the
            // pre-run menu.
            if (MP_MENU_BUTTON == null && !Util.IsInWorld() && Time.unscaledTime >= _nextMenuButtonTry)
            {
                _nextMenuButtonTry = Time.unscaledTime + 0.5f;
                // The next try time is set before the call, so an exception still waits the full
                // half second before the next attempt.
                try { OnMainMenuLoad(); } catch (Exception ex) { log.error($"Menu button retry -> OnMainMenuLoad\n{ex}"); }
            }
        }
    }
}
