// Stand-in for the game's own classes (Assembly-CSharp): the main menu's run setup (presets, character select)
// whose Start button loads the run.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class PreRunScript : MonoBehaviour
{
    public static PreRunScript instance;
    public static int characterSelected;

    public GameObject runSettingsScreen;
    public GameObject contentWarning;
    public GameObject tutorialWarning;
    public List<GameObject> charImages = new List<GameObject>();
    public TextMeshProUGUI charSelectName;
    public Image cover;
    /// <summary>The run's settings by name (seed, tutorial, ...).</summary>
    public System.Collections.Generic.Dictionary<string, object> runSettings = new System.Collections.Generic.Dictionary<string, object>();
    bool startedLoading;

    static readonly string[] CharNames = { "Experiment", "Milky", "Dune" };

    /// <summary>
    /// Builds the menu as the game's scene holds it: RunSettings (Presets with Start/Cancel, CustomSettings with the
    /// minigame hand shake slider, the ambient light choice (0..2) and the endless on/off toggle that write into runSettings, CharSelect with the character images, Name and Bottom/Start, Bottom/Back), Credits and the cover.
    /// </summary>
    public static PreRunScript CreateInScene()
    {
        var root = new GameObject("PreRunScript", typeof(RectTransform));
        root.AddComponent<Canvas>();
        root.AddComponent<CanvasScaler>().referenceResolution = new Vector2(1920, 1080);
        var prs = root.AddComponent<PreRunScript>();

        prs.runSettingsScreen = Child(root, "RunSettings");
        GameObject presets = Child(prs.runSettingsScreen, "Presets");
        Button next = MakeButton(presets, "Start");
        MakeButton(presets, "Cancel").onClick.AddListener(() => prs.runSettingsScreen.SetActive(false));
        GameObject custom = Child(prs.runSettingsScreen, "CustomSettings");
        Slider handShake = Child(custom, "minigamehandshake").AddComponent<Slider>();
        handShake.maxValue = 10f;
        handShake.SetValueWithoutNotify(1f);
        handShake.onValueChanged.AddListener(v => prs.runSettings["minigamehandshake"] = v);
        Slider ambientLight = Child(custom, "ambientlight").AddComponent<Slider>();
        ambientLight.wholeNumbers = true;
        ambientLight.maxValue = 2f;
        ambientLight.SetValueWithoutNotify(1f);
        ambientLight.onValueChanged.AddListener(v => prs.runSettings["ambientlight"] = (int)v);
        Child(custom, "endless").AddComponent<Toggle>().onValueChanged.AddListener(on => prs.runSettings["endless"] = on);
        GameObject charSelect = Child(prs.runSettingsScreen, "CharSelect");
        for (int i = 0; i < CharNames.Length; i++)
        {
            GameObject img = Child(charSelect, "Char" + i);
            img.AddComponent<Image>();
            int chr = i;
            img.AddComponent<Button>().onClick.AddListener(() => prs.SelectCharacter(chr));
            prs.charImages.Add(img);
        }
        prs.charSelectName = Child(charSelect, "Name").AddComponent<TextMeshProUGUI>();
        GameObject bottom = Child(charSelect, "Bottom");
        MakeButton(bottom, "Start").onClick.AddListener(prs.StartRun);
        MakeButton(bottom, "Back").onClick.AddListener(() => { charSelect.SetActive(false); presets.SetActive(true); });
        next.onClick.AddListener(() => { presets.SetActive(false); charSelect.SetActive(true); });
        charSelect.SetActive(false);
        prs.runSettingsScreen.SetActive(false);
        MakeButton(root, "Continue").onClick.AddListener(prs.ContinueRun);
        MakeButton(root, "Tutorial").onClick.AddListener(prs.StartTutorial);
        Child(root, "Credits");
        prs.contentWarning = Child(root, "ContentWarning");
        prs.contentWarning.SetActive(false);
        prs.tutorialWarning = Child(root, "TutorialWarning");
        prs.cover = Child(root, "Cover").AddComponent<Image>();
        prs.cover.color = new Color(0f, 0f, 0f, 0f);
        return prs;
    }

    static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    static Button MakeButton(GameObject parent, string name)
    {
        GameObject go = Child(parent, name);
        go.AddComponent<Image>();
        var b = go.AddComponent<Button>();
        Child(go, "Text").AddComponent<TextMeshProUGUI>().text = name;
        return b;
    }

    void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { UpdateCharacterText(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { }

    /// <summary>Opens the run settings on the presets page (the main menu's descend button).</summary>
    public void OpenRunSettings()
    {
        runSettingsScreen.SetActive(true);
        runSettingsScreen.transform.Find("Presets").gameObject.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectCharacter(int chr)
    {
        characterSelected = chr;
        UpdateCharacterText();
    }

    void UpdateCharacterText()
    {
        if (charSelectName != null) charSelectName.text = CharNames[Mathf.Clamp(characterSelected, 0, CharNames.Length - 1)];
    }

    public void UpdateAllSettingDisplays() { UpdateCharacterText(); }

    public void OpenURL(string url) { Application.OpenURL(url); }

    /// <summary>The character select's Start button: the run begins loading.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartRun()
    {
        if (startedLoading) return;
        StartCoroutine(WaitLoad());
    }

    /// <summary>The main menu's Tutorial button: the tutorial begins loading.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartTutorial()
    {
        if (startedLoading) return;
        runSettings["tutorial"] = true;
        StartCoroutine(WaitLoad());
    }

    /// <summary>The main menu's Continue button: the saved run begins loading.</summary>
    public void ContinueRun()
    {
        if (startedLoading) return;
        SaveSystem.loadedRun = true;
        StartCoroutine(WaitLoad());
    }

    /// <summary>
    /// Covers the menu, waits a frame and loads the game scene with its world (and the tutorial when the settings say so) and the
    /// layer's start shuttle (at a roll of this game's own); the world's generation then finishes.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator WaitLoad()
    {
        startedLoading = true;
        if (cover != null) cover.color = Color.black;
        yield return null;
        WorldGeneration.runSettings = runSettings;
        SceneManager.LoadScene("Game");
        WorldGeneration world = new GameObject("World").AddComponent<WorldGeneration>();
        if (runSettings.TryGetValue("tutorial", out object tutorial) && tutorial is true)
            new GameObject("Tutorial").AddComponent<TutorialHandler>().courseSelectScreen = new GameObject("CourseSelect");
        var shuttle = new GameObject("Shuttle");
        shuttle.transform.position = new Vector3((float)new System.Random().NextDouble() * 16f - 8f, 0f, 0f);
        shuttle.AddComponent<ShuttleStartOpen>();
        world.generatingWorld = true;
        world.StartCoroutine("FinishWorldGeneration");
    }

    /// <summary>The menu's Resume Expedition: the saved run loads into the game scene.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadRun()
    {
        if (startedLoading || !SaveSystem.HasSave()) return;
        StartCoroutine(WaitLoadSave());
    }

    IEnumerator WaitLoadSave()
    {
        yield return StartCoroutine(WaitLoad());
        SaveSystem.TryLoadGame();
    }

    /// <summary>The intro has played once the main menu shows.</summary>
    public static bool didIntro;
}
