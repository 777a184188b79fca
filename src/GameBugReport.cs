/*
 * Adds a bug report card with two link buttons below the settings menu content when the Skin
 * Replacer category is shown. BugReportSettingsPatch supplies Harmony-style Prefix and Postfix
 * methods. The prefix removes any existing card, and the postfix passes the selected category
 * index on. AddIfOurCategory removes the card again, compares the index with the one
 * CoreLibIntegration registered, and builds the row under the menu content. It then grows the
 * content height to fit the row. Only one row is tracked in _row, so switching categories
 * repeatedly does not stack cards.
 */
using BepInEx.Logging;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal static class BugReportSettings
{
    private static GameObject _row;

    private const string GitHubUrl = "https://github.com/example-maker/skin-replacer/issues";
    private const string NexusUrl = "https://www.nexusmods.com/examplegame/mods/0?tab=bugs";
    /// <summary>
    /// int.MinValue means not yet cached, because -1 is a real answer meaning no category.
    /// </summary>
    private static int _category = int.MinValue;

    internal static void Remove()
    {
        if (_row != null)
        {
            UnityEngine.Object.Destroy(_row);
        }
        // Destroy is deferred, so _row is cleared at once to keep later calls from touching the
        // dying row.
        _row = null;
    }

    internal static void AddIfOurCategory(int category)
    {
        Remove();
        if (category != CategoryIndex())
        {
            return;
        }
        SettingsMenu menu = SettingsMenu.instance;
        if (menu == null || menu.content == null)
        {
            return;
        }
        RectTransform content = menu.content;
        // The row is placed 12 units below the current content height; Abs keeps a negative height
        // from flipping it.
        float contentHeight = Mathf.Abs(content.sizeDelta.y);
        float width = content.rect.width;
        // Width falls back from the laid-out rect to sizeDelta, and then to 700 when neither gives
        // a usable value.
        if (width <= 1f)
        {
            width = content.sizeDelta.x;
        }
        if (width <= 1f)
        {
            width = 700f;
        }

        GameObject row = new GameObject("SpriteReplacerBugReport");
        row.transform.SetParent(content, false);
        RectTransform rowRect = row.AddComponent<RectTransform>();
        // The row is anchored top-centre at y = -(height + 12); for example, content 400 tall puts
        // the 96-high row's top at -412.
        SetRect(rowRect, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -(contentHeight + 12f)), new Vector2(width, 96f));
        Image rowImage = row.AddComponent<Image>();
        rowImage.color = GameTheme.CardColor;
        Outline rowOutline = row.AddComponent<Outline>();
        rowOutline.effectColor = GameTheme.BorderColor;
        rowOutline.effectDistance = new Vector2(1f, -1f);
        rowOutline.useGraphicAlpha = false;

        TextMeshProUGUI label = MakeText(row.transform, "Found a bug? Please report it.", 16, GameTheme.TextColor, TextAlignmentOptions.MidlineLeft);
        SetRect(label.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(14f, -8f), new Vector2(width - 28f, 24f));

        Button github = MakeButton(row.transform, "GitHub issues", 14f, -58f);
        github.onClick.AddListener(() => Application.OpenURL(GitHubUrl));
        // The buttons are 220 wide at x 14 and 246, leaving a 12-unit gap between them, and both
        // sit 58 below the row's top.
        Button nexus = MakeButton(row.transform, "Nexus bugs", 246f, -58f);
        nexus.onClick.AddListener(() => Application.OpenURL(NexusUrl));

        // Height grows by the 96-unit row plus 20, covering the 12-unit gap above and 8 below; for
        // example, 400 becomes 516.
        content.sizeDelta = new Vector2(content.sizeDelta.x, contentHeight + 96f + 20f);
        _row = row;
    }

    private static int CategoryIndex()
    {
        if (_category != int.MinValue)
        {
            return _category;
        }
        int index = CoreLibIntegration.BugReportCategoryIndex;
        if (index < 0)
        {
            // A negative index is returned without caching, so later calls retry until
            // registration succeeds; a valid index is cached permanently.
            return -1;
        }
        _category = index;
        return _category;
    }

    private static TextMeshProUGUI MakeText(Transform parent, string value, int size, Color color, TextAlignmentOptions alignment)
    {
        GameObject gameObject = new GameObject("Label");
        gameObject.transform.SetParent(parent, false);
        gameObject.AddComponent<RectTransform>();
        TextMeshProUGUI text = gameObject.AddComponent<TextMeshProUGUI>();
        text.font = GameTheme.Font;
        text.text = value;
        text.fontSize = size;
        text.color = color;
        text.alignment = alignment;
        text.enableWordWrapping = false;
        text.overflowMode = TextOverflowModes.Overflow;
        text.raycastTarget = false;
        return text;
    }

    private static Button MakeButton(Transform parent, string label, float x, float y)
    {
        GameObject gameObject = new GameObject("Button");
        gameObject.transform.SetParent(parent, false);
        RectTransform rect = gameObject.AddComponent<RectTransform>();
        SetRect(rect, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, y), new Vector2(220f, 30f));
        Image image = gameObject.AddComponent<Image>();
        GameTheme.StyleButton(image);
        Button button = gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        button.colors = GameTheme.ButtonColors;
        TextMeshProUGUI text = MakeText(gameObject.transform, label, 14, GameTheme.TextColor, TextAlignmentOptions.Center);
        // Stretches the label over the whole button with zero offsets.
        SetRect(text.rectTransform, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        return button;
    }

    private static void SetRect(RectTransform rect, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 position, Vector2 size)
    {
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.pivot = pivot;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }
}

public static class BugReportSettingsPatch
{
    static void Prefix()
    {
        BugReportSettings.Remove();
    }

    static void Postfix(int index)
    {
        BugReportSettings.AddIfOurCategory(index);
    }
}
