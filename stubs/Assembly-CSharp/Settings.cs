// Stand-in for the game's own classes (Assembly-CSharp): settings, key binds and the settings menu with its row prefabs.
// Settings are saved to persistentDataPath/settings.json as a list of {name, value}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Setting
{
    public enum SettingCategory { GENERAL, GRAPHICS, AUDIO, KEYS, ACCESSIBILITY }
    public string name;
    public SettingCategory category;
    public Action apply;
    public virtual object Boxed { get => null; set { } }
    public virtual string GetDisplayString() => Convert.ToString(Boxed, System.Globalization.CultureInfo.InvariantCulture);
}

public class SettingKeybind : Setting
{
    public KeyCode value;
    public override string GetDisplayString() => value.ToString();
    public override object Boxed { get => (int)value; set => this.value = (KeyCode)Convert.ToInt32(value); }
}

public class SettingFloat : Setting
{
    public float value;
    public override object Boxed { get => value; set => this.value = Convert.ToSingle(value); }
}

public class SettingSaveData
{
    public string name;
    public object value;
}

public static class Settings
{
    public static List<Setting> settings;
    static string FilePath => Path.Combine(Application.persistentDataPath, "settings.json");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<Setting> DefaultSettings()
    {
        Setting Key(string n, KeyCode k) { var s = new SettingKeybind { name = n, value = k, category = Setting.SettingCategory.KEYS }; s.apply = () => KeyBinds.CacheBind(s); return s; }
        return new List<Setting>
        {
            Key("up", KeyCode.W), Key("down", KeyCode.S), Key("left", KeyCode.A), Key("right", KeyCode.D),
            Key("jump", KeyCode.Space), Key("pause", KeyCode.Escape), Key("inventory", KeyCode.Tab), Key("interact", KeyCode.E), Key("favourite", KeyCode.F),
            new SettingFloat { name = "volume", value = 1f, category = Setting.SettingCategory.AUDIO },
        };
    }

    /// <summary>Loads the settings once: the defaults, with the values saved in settings.json over them.</summary>
    public static void EnsureLoaded()
    {
        if (settings != null) return;
        LoadSettings();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadSettings()
    {
        List<Setting> loaded = DefaultSettings();
        if (File.Exists(FilePath))
        {
            var saved = JsonConvert.DeserializeObject<List<SettingSaveData>>(File.ReadAllText(FilePath)) ?? new List<SettingSaveData>();
            foreach (SettingSaveData s in saved)
            {
                Setting target = loaded.FirstOrDefault(x => x.name == s?.name);
                if (target != null && s.value != null) target.Boxed = s.value;
            }
        }
        settings = loaded;
    }

    public static T Get<T>(string name) where T : Setting { EnsureLoaded(); return settings.OfType<T>().FirstOrDefault(s => s.name == name); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<Setting> GetAllSettings() { EnsureLoaded(); return settings; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ApplyAll()
    {
        EnsureLoaded();
        foreach (Setting s in settings) s.apply?.Invoke();
    }

    public static void Save()
    {
        Directory.CreateDirectory(Application.persistentDataPath);
        File.WriteAllText(FilePath, JsonConvert.SerializeObject(settings.Select(s => new SettingSaveData { name = s.name, value = s.Boxed }).ToList()));
    }
}

public static class KeyBinds
{
    static readonly Dictionary<string, KeyCode> cache = new Dictionary<string, KeyCode>();
    public static void CacheBind(SettingKeybind bind) { if (bind?.name != null) cache[bind.name] = bind.value; }
    /// <summary>A bind's key: the one applied, else the one the settings hold (a bind a mod added).</summary>
    public static KeyCode GetBind(string name) => cache.TryGetValue(name, out KeyCode k) ? k : Settings.settings?.OfType<SettingKeybind>().FirstOrDefault(s => s.name == name)?.value ?? KeyCode.None;
    public static void Clear() => cache.Clear();
}

/// <summary>
/// The game's settings window: one tab button per category along the top, and the rows of the open tab in a
/// scrolled content area. Rows are made from the game's row prefabs (Special/GameSetting*).
/// </summary>
public class SettingsMenu : MonoBehaviour
{
    public static SettingsMenu instance;
    public RectTransform content;
    public Sprite buttonOpen, buttonClosed;
    public List<Button> buttons = new List<Button>();
    public List<GameObject> spawnedSettings = new List<GameObject>();
    public Setting.SettingCategory currentTab;

    static SettingsMenu()
    {
        Resources.Register("Special/GameSettingFloat", Row("GameSettingFloat", typeof(Slider), true));
        Resources.Register("Special/GameSettingBool", Row("GameSettingBool", typeof(Toggle), false));
        Resources.Register("Special/GameSettingInput", Row("GameSettingInput", typeof(Button), false));
        GameObject dropdown = Row("GameSettingDropdown", typeof(TMP_Dropdown), false);
        var template = new GameObject("Template", typeof(RectTransform), typeof(ScrollRect));
        template.transform.SetParent(dropdown.transform.GetChild(1), false);
        var viewport = new GameObject("Viewport", typeof(RectTransform));
        viewport.transform.SetParent(template.transform, false);
        template.GetComponent<ScrollRect>().viewport = (RectTransform)viewport.transform;
        Resources.Register("Special/GameSettingDropdown", dropdown);
        GameObject language = Row("GameSettingLanguage", null, false);
        language.AddComponent<Image>();
        language.AddComponent<Button>();
        Resources.Register("Special/GameSettingLanguage", language);
        // The settings window's prefab: a panel with the game's font and ink, and its buttons.
        var prefab = new GameObject("SettingsMenu");
        prefab.SetActive(false);
        prefab.AddComponent<RectTransform>();
        prefab.AddComponent<UnityEngine.UI.Image>().color = new Color32(0x20, 0x28, 0x40, 0xF0);
        var font = ScriptableObject.CreateInstance<TMPro.TMP_FontAsset>();
        font.name = "GameFont";
        var title = new GameObject("Title");
        title.transform.SetParent(prefab.transform, false);
        var text = title.AddComponent<TMPro.TextMeshProUGUI>();
        text.font = font;
        text.color = new Color32(0xF0, 0xE0, 0xC0, 0xFF);
        var button = new GameObject("Button");
        button.transform.SetParent(prefab.transform, false);
        var image = button.AddComponent<UnityEngine.UI.Image>();
        image.sprite = Sprite.Create(new Texture2D(16, 16) { name = "buttonFrame" }, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(4, 4, 4, 4));
        button.AddComponent<UnityEngine.UI.Button>().targetGraphic = image;
        Resources.Register("Special/SettingsMenu", prefab);
    }

    /// <summary>A row prefab: the name label first, then the control, then (for sliders) the value label.</summary>
    static GameObject Row(string name, Type control, bool valueLabel)
    {
        var row = new GameObject(name, typeof(RectTransform));
        row.SetActive(false);
        ((RectTransform)row.transform).sizeDelta = new Vector2(800, 50);
        var label = new GameObject("Name", typeof(RectTransform), typeof(TextMeshProUGUI));
        label.transform.SetParent(row.transform, false);
        if (control != null)
        {
            var c = new GameObject("Control", typeof(RectTransform), typeof(Image), control);
            c.transform.SetParent(row.transform, false);
            if (control == typeof(Button))
            {
                var t = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
                t.transform.SetParent(c.transform, false);
            }
        }
        if (valueLabel)
        {
            var v = new GameObject("Value", typeof(RectTransform), typeof(TextMeshProUGUI));
            v.transform.SetParent(row.transform, false);
        }
        return row;
    }

    void Awake()
    {
        instance = this;
        buttonOpen = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero);
        buttonClosed = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero);
        var tabs = new GameObject("Tabs", typeof(RectTransform)).transform;
        tabs.SetParent(transform, false);
        foreach (Setting.SettingCategory c in Enum.GetValues(typeof(Setting.SettingCategory)))
        {
            var b = new GameObject(c.ToString(), typeof(RectTransform), typeof(Image), typeof(Button));
            b.transform.SetParent(tabs, false);
            var rt = (RectTransform)b.transform;
            rt.sizeDelta = new Vector2(197, 50);
            rt.anchoredPosition = new Vector2(200 * buttons.Count, 0);
            var label = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(UILocalizer));
            label.transform.SetParent(b.transform, false);
            label.GetComponent<TextMeshProUGUI>().text = c.ToString();
            Setting.SettingCategory tab = c;
            Button button = b.GetComponent<Button>();
            button.onClick.AddListener(() => SelectTab((int)tab));
            buttons.Add(button);
        }
        content = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
        content.SetParent(transform, false);
    }


    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => SelectTab(Setting.SettingCategory.GENERAL);

    /// <summary>Opens a tab: clears the rows, marks its button open and builds the rows of that category.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectTab(Setting.SettingCategory category)
    {
        currentTab = category;
        foreach (GameObject g in spawnedSettings) Destroy(g);
        spawnedSettings.Clear();
        for (int i = 0; i < buttons.Count; i++)
            if (buttons[i] != null) buttons[i].GetComponent<Image>().sprite = i == (int)category ? buttonOpen : buttonClosed;
        foreach (Setting s in Settings.GetAllSettings().Where(x => x.category == category))
        {
            GameObject row = Utils.Create(s is SettingKeybind ? "Special/GameSettingInput" : "Special/GameSettingFloat", content);
            row.name = s.name;
            row.transform.GetChild(0).GetComponent<TextMeshProUGUI>().text = s.name;
            spawnedSettings.Add(row);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectTab(int index) => SelectTab((Setting.SettingCategory)index);

    /// <summary>Puts the settings of the open tab back to their defaults, saves them and shows the tab again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetToDefault()
    {
        List<Setting> defaults = Settings.DefaultSettings();
        foreach (Setting s in Settings.GetAllSettings().Where(x => x.category == currentTab))
        {
            Setting d = defaults.FirstOrDefault(x => x.name == s.name);
            if (d != null) { s.Boxed = d.Boxed; s.apply?.Invoke(); }
        }
        Settings.Save();
        SelectTab(currentTab);
    }

    /// <summary>Waits for the next key that goes down, binds it and shows it on the row.</summary>
    public System.Collections.IEnumerator WaitForKeyPress(SettingKeybind keybind, TextMeshProUGUI text)
    {
        text.text = "...";
        while (true)
        {
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
                if (k != KeyCode.None && Input.GetKeyDown(k))
                {
                    keybind.value = k;
                    keybind.apply?.Invoke();
                    text.text = keybind.GetDisplayString();
                    Settings.Save();
                    yield break;
                }
            yield return null;
        }
    }
}
