// Stand-in for the game's own classes (Assembly-CSharp): settings, key binds and the settings menu.
// Settings are saved to persistentDataPath/settings.json as a list of {name, value}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using UnityEngine;

public class Setting
{
    public enum SettingCategory { GENERAL, GRAPHICS, AUDIO, KEYS, ACCESSIBILITY }
    public string name;
    public SettingCategory category;
    public Action<Setting> apply;
    public virtual object Boxed { get => null; set { } }
}

public class SettingKeybind : Setting
{
    public KeyCode value;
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
        Setting Key(string n, KeyCode k) => new SettingKeybind { name = n, value = k, category = Setting.SettingCategory.KEYS, apply = s => KeyBinds.CacheBind((SettingKeybind)s) };
        return new List<Setting>
        {
            Key("up", KeyCode.W), Key("down", KeyCode.S), Key("left", KeyCode.A), Key("right", KeyCode.D),
            Key("jump", KeyCode.Space), Key("pause", KeyCode.Escape), Key("inventory", KeyCode.Tab), Key("interact", KeyCode.E),
            new SettingFloat { name = "volume", value = 1f, category = Setting.SettingCategory.AUDIO },
        };
    }

    /// <summary>Loads the settings once: the defaults, with the values saved in settings.json over them.</summary>
    public static void EnsureLoaded()
    {
        if (settings != null) return;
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
    public static void ApplyAll()
    {
        EnsureLoaded();
        foreach (Setting s in settings) s.apply?.Invoke(s);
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
    public static KeyCode GetBind(string name) => cache.TryGetValue(name, out KeyCode k) ? k : KeyCode.None;
    public static void Clear() => cache.Clear();
}

public class SettingsMenu : MonoBehaviour
{
    public static SettingsMenu instance;
    public RectTransform content;
    public GameObject buttonOpen;
    public List<GameObject> spawnedSettings = new List<GameObject>();
    public Setting.SettingCategory currentTab;

    void Awake() { instance = this; }

    static SettingsMenu()
    {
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

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => SelectTab(Setting.SettingCategory.GENERAL);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectTab(Setting.SettingCategory category) => currentTab = category;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectTab(int index) => SelectTab((Setting.SettingCategory)index);
}
