/*
 * Builds one shared UI theme (font, colors, panel and button sprites, canvas scaling) that is
 * worked out once, on the first access to any property or style helper. Resolve first copies what
 * it can from a live canvas scaler and from the settings menu prefab. It then settles the font,
 * falling back to the TMP default and then to a generated font from a built-in one, and replaces a
 * font that lacks the menu's characters. Last it derives the header color from the panel and logs
 * the outcome. Fields keep their defaults wherever the game supplies nothing.
 */
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Reads the font, the colors, the panel and button sprites and the canvas
// scaling from the game's own settings menu prefab. Whatever cannot be read
// keeps the dark fallback theme below.
internal static class GameTheme
{
    /// <summary>
    /// Set before probing starts, so a probe that throws is not retried and the theme stays with
    /// whatever was read up to that point.
    /// </summary>
    private static bool _resolved;

    private static TMP_FontAsset _font;
    private static Sprite _panelSprite;
    private static Sprite _buttonSprite;
    /// <summary>
    /// Reference resolution and match weight feed a canvas scaler; 0.5 weighs width and height
    /// equally.
    /// </summary>
    private static Vector2 _referenceResolution = new Vector2(1920f, 1080f);
    private static float _matchWidthOrHeight = 0.5f;

    // Bright ink on a near-black panel.
    private static Color _panel = Hex("#0E0E0E", 0.97f);
    private static Color _header = Hex("#151515", 1f);
    private static Color _card = Hex("#121212", 1f);
    private static Color _activeCard = Hex("#17222B", 1f);
    private static Color _text = Hex("#E6E6E6", 1f);
    private static Color _muted = Hex("#A3A3A3", 1f);
    private static Color _accent = Hex("#91D1FF", 1f);
    private static Color _success = Hex("#A2E8AF", 1f);
    private static Color _warning = Hex("#FFC814", 1f);
    private static Color _danger = Hex("#FF8787", 1f);
    private static Color _border = Hex("#3A3A3A", 1f);
    private static Color _button = Hex("#1A1A1A", 1f);
    private static Color _input = Hex("#141414", 1f);
    /// <summary>
    /// Multipliers applied over the button's base color; white leaves it unchanged, and lower
    /// values darken highlighted, pressed and selected states.
    /// </summary>
    private static ColorBlock _buttonColors = new ColorBlock
    {
        normalColor = Color.white,
        highlightedColor = new Color(0.82f, 0.82f, 0.82f, 1f),
        pressedColor = new Color(0.65f, 0.65f, 0.65f, 1f),
        selectedColor = new Color(0.9f, 0.9f, 0.9f, 1f),
        disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.5f),
        colorMultiplier = 1f,
        fadeDuration = 0.1f
    };

    /// <summary>
    /// Every accessor calls Resolve first, so reading any one of them triggers the one-time probe.
    /// </summary>
    internal static TMP_FontAsset Font { get { Resolve(); return _font; } }
    internal static Sprite PanelSprite { get { Resolve(); return _panelSprite; } }
    internal static Sprite ButtonSprite { get { Resolve(); return _buttonSprite; } }
    internal static Vector2 ReferenceResolution { get { Resolve(); return _referenceResolution; } }
    internal static float MatchWidthOrHeight { get { Resolve(); return _matchWidthOrHeight; } }
    internal static Color PanelColor { get { Resolve(); return _panel; } }
    internal static Color HeaderColor { get { Resolve(); return _header; } }
    internal static Color CardColor { get { Resolve(); return _card; } }
    internal static Color ActiveCardColor { get { Resolve(); return _activeCard; } }
    internal static Color TextColor { get { Resolve(); return _text; } }
    internal static Color MutedColor { get { Resolve(); return _muted; } }
    internal static Color AccentColor { get { Resolve(); return _accent; } }
    internal static Color SuccessColor { get { Resolve(); return _success; } }
    internal static Color WarningColor { get { Resolve(); return _warning; } }
    internal static Color DangerColor { get { Resolve(); return _danger; } }
    internal static Color BorderColor { get { Resolve(); return _border; } }
    internal static Color ButtonColor { get { Resolve(); return _button; } }
    internal static Color InputColor { get { Resolve(); return _input; } }
    internal static ColorBlock ButtonColors { get { Resolve(); return _buttonColors; } }

    // Paints the panel color and, when the game supplied one, its sprite.
    internal static void StylePanel(Image image)
    {
        // The caller must pass a non-null image; it is written to without a check.
        Resolve();
        image.color = _panel;
        if (_panelSprite != null)
        {
            image.sprite = _panelSprite;
            // A sprite with nonzero borders, such as (8,8,8,8), is drawn nine-sliced so its
            // corners keep their size; a border of all zeros is stretched as a simple image.
            image.type = _panelSprite.border == Vector4.zero ? Image.Type.Simple : Image.Type.Sliced;
        }
    }

    internal static void StyleButton(Image image)
    {
        Resolve();
        image.color = _button;
        if (_buttonSprite != null)
        {
            image.sprite = _buttonSprite;
            image.type = _buttonSprite.border == Vector4.zero ? Image.Type.Simple : Image.Type.Sliced;
        }
    }

    internal static void Resolve()
    {
        if (_resolved)
        {
            return;
        }
        // The flag is raised first, so a property read from inside the probe returns the current
        // defaults instead of starting a second probe.
        _resolved = true;

        // A throw anywhere in the probe is logged and resolution goes on with the fallbacks below.
        try
        {
            ProbeFromGame();
        }
        catch (System.Exception ex)
        {
            Warn("Theme probe failed: " + ex.Message);
        }

        // TMP settings may be unavailable, and reading them can throw, so the read is wrapped.
        if (_font == null)
        {
            try
            {
                _font = TMP_Settings.defaultFontAsset;
            }
            catch (System.Exception ex)
            {
                Warn("No TMP default font: " + ex.Message);
            }
        }
        // CreateArialFont may still return null, which leaves the font null.
        if (_font == null)
        {
            _font = CreateArialFont();
        }
        else if (!SupportsUiText(_font))
        {
            // The replacement is only used when it could be built; otherwise the game font is kept
            // even though glyphs are missing.
            TMP_FontAsset fallback = CreateArialFont();
            if (fallback != null)
            {
                Warn("The game font misses UI characters. Using a fallback font.");
                _font = fallback;
            }
            else
            {
                Warn("The game font misses UI characters. No fallback font is available.");
            }
        }

        // Without a panel sprite, a white panel falls back to the dark default.
        if (_panelSprite == null && IsNeutralWhite(_panel))
        {
            _panel = Hex("#0E0E0E", 0.97f);
        }
        // Example: a panel of (0.2, 0.2, 0.2, 0.9) gives a header of (0.25, 0.25, 0.25, 0.95),
        // because Lighten raises alpha as well; a white panel, which only remains here when a
        // sprite backs it, gets the fixed dark header.
        _header = IsNeutralWhite(_panel) ? Hex("#151515", 1f) : Lighten(_panel, 0.05f);
        // Logs the final theme in one line, with colors written as RGB hex without alpha.
        Note("Theme: font=" + (_font == null ? "none" : _font.name)
            + " panel=" + HexOf(_panel) + " text=" + HexOf(_text) + " accent=" + HexOf(_accent)
            + " button=" + HexOf(_button)
            + " scale=" + _referenceResolution.x + "x" + _referenceResolution.y
            + " match=" + _matchWidthOrHeight);
    }

    // ---------------------------------------------------------------------
    // Reading the game's own assets

    private static void ProbeFromGame()
    {
        // Canvas scaling comes from live scenes, not from the prefab, so it is read even when the
        // prefab is missing.
        ProbeCanvasScale();

        // Resources.Load returns null when no asset exists at this path.
        GameObject prefab = Resources.Load<GameObject>("Special/SettingsMenu");
        if (prefab == null)
        {
            Warn("Settings prefab not found. The menu uses the fallback theme.");
            return;
        }

        ReadTextStyle(prefab);
        ReadPanelStyle(prefab);

        // The first button in hierarchy order represents every button in the theme.
        Button button = prefab.GetComponentInChildren<Button>(true);
        if (button == null)
        {
            return;
        }
        // The whole color block is copied, fade duration and multiplier included.
        _buttonColors = button.colors;
        // A button whose target graphic is not an Image leaves the button sprite and color at
        // their defaults.
        Image buttonImage = button.targetGraphic as Image;
        if (buttonImage == null)
        {
            return;
        }
        _buttonSprite = buttonImage.sprite;
        // With the game's frame behind it, the tint stays white so the frame
        // keeps its own pixels; a tint over the texture would turn it grey.
        if (buttonImage.sprite != null)
        {
            // A sprite-backed button with a non-white tint keeps that tint as it is.
            _button = IsNeutralWhite(buttonImage.color) ? Color.white : buttonImage.color;
        }
        else if (!IsNeutralWhite(buttonImage.color))
        {
            _button = buttonImage.color;
        }
    }

    // The font and the ink are the most common ones among the prefab's texts;
    // only texts that are at least half opaque count as ink.
    private static void ReadTextStyle(GameObject prefab)
    {
        // Each font and each exact color is counted separately; colors that differ by any amount
        // are different keys.
        var fonts = new System.Collections.Generic.Dictionary<TMP_FontAsset, int>();
        var inks = new System.Collections.Generic.Dictionary<Color, int>();
        TMP_Text[] texts = prefab.GetComponentsInChildren<TMP_Text>(true);
        for (int i = 0; i < texts.Length; i++)
        {
            TMP_Text text = texts[i];
            // Texts without a font count toward neither tally.
            if (text.font == null)
            {
                continue;
            }
            Increment(fonts, text.font);
            // Example: a text with alpha 0.4 still counts for its font but not as ink.
            if (text.color.a >= 0.5f)
            {
                Increment(inks, text.color);
            }
        }

        // With no fonts found, the ink is not updated either, even if colors were seen.
        if (fonts.Count == 0)
        {
            return;
        }
        // The current font is passed as the fallback, though with at least one entry the winner
        // always comes from the tally.
        _font = MostCommon(fonts, _font);
        if (inks.Count > 0)
        {
            _text = MostCommon(inks, _text);
        }
    }

    // The menu background is the root image or the first one that fills it.
    private static void ReadPanelStyle(GameObject prefab)
    {
        // The root image is tried first; ReadPanel returning false means it was a plain white
        // image without a sprite.
        Image root = prefab.GetComponent<Image>();
        if (root != null && ReadPanel(root))
        {
            return;
        }
        // The lookup includes inactive children, in hierarchy order.
        Image[] images = prefab.GetComponentsInChildren<Image>(true);
        for (int i = 0; i < images.Length; i++)
        {
            Image image = images[i];
            // Matching is by lowercased substring of the object name, so "Background" matches
            // through "back".
            string name = image.gameObject.name.ToLowerInvariant();
            if (name.Contains("back") || name.Contains("panel") || name.Contains("bg")
                || name.Contains("window") || name.Contains("frame"))
            {
                if (ReadPanel(image))
                {
                    return;
                }
            }
        }
    }

    // A panel with a sprite keeps its own tint, a near-white one becoming
    // plain white. A flat panel only counts when its color is not white.
    private static bool ReadPanel(Image image)
    {
        // The sprite is stored before the checks; a rejected image has no sprite, so the stored
        // value is null.
        _panelSprite = image.sprite;
        // A sprite-backed panel always counts, even a white one.
        if (image.sprite != null)
        {
            _panel = IsNeutralWhite(image.color) ? Color.white : image.color;
            return true;
        }
        // A flat white image is rejected so the search can continue to the next candidate.
        if (!IsNeutralWhite(image.color))
        {
            _panel = image.color;
            return true;
        }
        return false;
    }

    // Borrows the scaling of the first live scene canvas that scales with the
    // screen size, outside any prefab.
    private static void ProbeCanvasScale()
    {
        // This lookup also returns scalers in prefabs and assets, which the scene check below
        // filters out.
        CanvasScaler[] scalers = Resources.FindObjectsOfTypeAll<CanvasScaler>();
        for (int i = 0; i < scalers.Length; i++)
        {
            CanvasScaler scaler = scalers[i];
            // Scalers in other scale modes, those with a reference width under 100 and those
            // without a Canvas on the same object are skipped.
            if (scaler == null || scaler.uiScaleMode != CanvasScaler.ScaleMode.ScaleWithScreenSize ||
                scaler.referenceResolution.x < 100f || scaler.GetComponent<Canvas>() == null)
            {
                continue;
            }
            // Objects that are not in a loaded scene have an invalid scene handle.
            if (!scaler.gameObject.scene.IsValid())
            {
                continue;
            }
            // The first matching scaler wins; the search order of the lookup decides which one
            // that is.
            _referenceResolution = scaler.referenceResolution;
            _matchWidthOrHeight = scaler.matchWidthOrHeight;
            return;
        }
    }

    private static TMP_FontAsset CreateArialFont()
    {
        // The second built-in name is tried only when the first fails.
        Font builtin = LoadBuiltinFont("Arial.ttf");
        if (builtin == null)
        {
            builtin = LoadBuiltinFont("LegacyRuntime.ttf");
        }
        if (builtin == null)
        {
            return null;
        }
        try
        {
            // A font asset generated at runtime from the built-in font.
            return TMP_FontAsset.CreateFontAsset(builtin);
        }
        catch (System.Exception ex)
        {
            Warn("Could not create a fallback font: " + ex.Message);
            return null;
        }
    }

    private static Font LoadBuiltinFont(string name)
    {
        try
        {
            // A lookup that throws is treated the same as a missing font.
            return Resources.GetBuiltinResource<Font>(name);
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The set of characters that every menu string is expected to use; a static font must have all
    /// of them.
    /// </summary>
    private const string UiCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 .,:;-_/\\()[]!?'\"+*&%#@=<>|~^`{}";

    // A static atlas must hold every character the menus use; dynamic atlases
    // create glyphs on demand.
    private static bool SupportsUiText(TMP_FontAsset font)
    {
        if (font == null)
        {
            return false;
        }
        try
        {
            // A dynamic atlas is accepted without checking any characters.
            if (font.atlasPopulationMode == AtlasPopulationMode.Dynamic)
            {
                return true;
            }
            for (int i = 0; i < UiCharacters.Length; i++)
            {
                // Fallback fonts count toward the check, and no glyphs are added while checking; a
                // single missing character fails the whole font.
                if (!font.HasCharacter(UiCharacters[i], searchFallbacks: true, tryAddCharacter: false))
                {
                    return false;
                }
            }
            return true;
        }
        catch (System.Exception ex)
        {
            Warn("Could not read the font glyphs: " + ex.Message);
            return false;
        }
    }

    private static void Increment<TKey>(System.Collections.Generic.Dictionary<TKey, int> counts, TKey key)
    {
        // On a miss TryGetValue leaves current at 0, so a new key starts at 1.
        counts.TryGetValue(key, out int current);
        counts[key] = current + 1;
    }

    private static TKey MostCommon<TKey>(System.Collections.Generic.Dictionary<TKey, int> counts, TKey fallback)
    {
        // Because the comparison is strict, a tie keeps the key met first in dictionary order;
        // with counts {A:3, B:3} the result depends on which key is enumerated first.
        TKey best = fallback;
        int bestCount = 0;
        foreach (System.Collections.Generic.KeyValuePair<TKey, int> pair in counts)
        {
            if (pair.Value > bestCount)
            {
                best = pair.Key;
                bestCount = pair.Value;
            }
        }
        return best;
    }

    private static bool IsNeutralWhite(Color color)
    {
        // Alpha is ignored: (0.96, 0.97, 1.0, 0.3) counts as white.
        return color.r >= 0.95f && color.g >= 0.95f && color.b >= 0.95f;
    }

    private static Color Lighten(Color color, float amount)
    {
        // Each channel, alpha included, is raised by the same amount and clamped to 1.
        return new Color(
            Mathf.Clamp01(color.r + amount),
            Mathf.Clamp01(color.g + amount),
            Mathf.Clamp01(color.b + amount),
            Mathf.Clamp01(color.a + amount));
    }

    private static Color Hex(string value, float alpha)
    {
        // The given alpha replaces any alpha that was parsed from the string.
        if (ColorUtility.TryParseHtmlString(value, out Color parsed))
        {
            parsed.a = alpha;
            return parsed;
        }
        // A string that fails to parse yields opaque white.
        return Color.white;
    }

    private static string HexOf(Color color)
    {
        // Only RGB is written, so two colors that differ only in alpha look the same in the log.
        return "#" + ColorUtility.ToHtmlStringRGB(color);
    }

    private static void Warn(string message)
    {
        // Logging is skipped while no logger is set, so theme resolution never fails for lack of
        // one.
        if (SpriteReplacerPlugin.Log != null)
        {
            SpriteReplacerPlugin.Log.LogWarning(message);
        }
    }

    private static void Note(string message)
    {
        if (SpriteReplacerPlugin.Log != null)
        {
            SpriteReplacerPlugin.Log.LogInfo(message);
        }
    }
}
