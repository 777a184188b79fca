// Stand-in for the game's own classes (Assembly-CSharp): the player's camera, which knows the local body.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;

public class PlayerCamera : MonoBehaviour
{
    public static PlayerCamera main;
    public Body body;

    protected virtual void Awake()
    {
        main = this;
        // The camera's panels are part of the game's scene: closed until opened.
        if (craftingPanel == null) craftingPanel = Panel("CraftingPanel");
        if (woundView == null) woundView = Panel("WoundView");
        if (itemCustomizer == null) itemCustomizer = Panel("ItemCustomizer");
    }

    GameObject Panel(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform);
        go.SetActive(false);
        return go;
    }

    public enum SpeedType { NORMAL, FAST, SUPERFAST, CUTSCENE }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void StartLiquidTransfer(WaterContainerItem wat1, WaterContainerItem wat2)
    {
        LiquidTransfer transfer = gameObject.AddComponent<LiquidTransfer>();
        transfer.transferFrom = wat1;
        transfer.transferTo = wat2;
    }

    public SpeedType curTimeScale = SpeedType.NORMAL;
    public bool wantsJumpInput;
    public float bonusAbber;
    public Canvas mainCanvas;
    public readonly System.Collections.Generic.List<string> alerts = new System.Collections.Generic.List<string>();

    /// <summary>Changes the game's speed (normal 1x, fast 2x, superfast 4x).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetTimeScale(SpeedType speed, bool playSound, bool force)
    {
        curTimeScale = speed;
        Time.timeScale = speed == SpeedType.SUPERFAST ? 4f : speed == SpeedType.FAST ? 2f : 1f;
    }

    /// <summary>Shows a message at the top of the screen.</summary>
    public void DoAlert(string text, bool important = false)
    {
        alerts.Add(text);
        Debug.Log("[alert] " + text);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FlashBrief() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleBuildingHover(BuildingEntity build, out UsableObject usableObject) { usableObject = null; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void TryPerformWorldActions() { }

    /// <summary>The item being dragged with the mouse, and where the drag began.</summary>
    public Vector2 clickPos;
    public GameObject itemCustomizer;
    public Item customizedItem;
    /// <summary>The recipe picked in the crafting panel (-1 none).</summary>
    public int selectedRecipe = -1;
    public int caloriesConsumed;
    public int recipeListRefreshes;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RefreshRecipeList() { recipeListRefreshes++; }
    public void PlayBackpackSound() { }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void CloseItemCustomizer() { customizedItem = null; if (itemCustomizer != null) itemCustomizer.SetActive(false); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void HandleWhileDragging(List<RaycastResult> uiCasts)
    {
        // The favourite key over a slot's button marks its item favourite, or unmarks it.
        if (!Input.GetKeyDown(KeyBinds.GetBind("favourite"))) return;
        foreach (RaycastResult cast in uiCasts)
            if (cast.gameObject.TryGetComponent(out InvButton b) && b.GetItem() != null) { b.GetItem().favourited = !b.GetItem().favourited; return; }
    }

    /// <summary>The open inventory's buttons, one per slot of the body in a row along the bottom of the screen, each showing its slot's item.</summary>
    public readonly List<InvButton> invButtons = new List<InvButton>();

    /// <summary>The inventory's buttons under the mouse.</summary>
    List<RaycastResult> InventoryCasts()
    {
        var casts = new List<RaycastResult>();
        for (int i = 0; body != null && i < body.slots.Length; i++)
        {
            if (invButtons.Count == i)
            {
                var go = new GameObject("InvButton", typeof(RectTransform));
                go.transform.SetParent(transform);
                ((RectTransform)go.transform).anchoredPosition = new Vector2(60f + 80f * i, 60f);
                ((RectTransform)go.transform).sizeDelta = new Vector2(64f, 64f);
                invButtons.Add(go.AddComponent<InvButton>());
            }
            invButtons[i].item = body.GetItem(i);
            var rt = (RectTransform)invButtons[i].transform;
            Rect r = rt.rect;
            r.position += rt.anchoredPosition;
            if (r.Contains(Input.mousePosition)) casts.Add(new RaycastResult { gameObject = rt.gameObject });
        }
        return casts;
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void HandleReleaseDragging()
    {
        // Released over the player's own body a wearable is put on; anywhere else the item acts on the world.
        Vector2 at = Camera.main.ScreenToWorldPoint(Input.mousePosition);
        if (dragItem != null && dragItem.Stats.wearable && body != null && (at - (Vector2)body.transform.position).magnitude < 1f) body.WearWearable(dragItem);
        else if (dragItem != null) TryPerformWorldActions();
        dragItem = null;
    }

    /// <summary>Pressing the mouse button on an item begins a drag; letting go ends it. While the inventory is open, its buttons under the mouse are handled.</summary>
    void Update()
    {
        if (dragItem == null && Input.GetMouseButtonDown(0))
        {
            Collider2D hit = Physics2D.OverlapPoint(Camera.main.ScreenToWorldPoint(Input.mousePosition), LayerMask.GetMask("Item"));
            if (hit != null && hit.TryGetComponent(out dragItem)) clickPos = Input.mousePosition;
        }
        if (dragItem != null && Input.GetMouseButtonUp(0)) HandleReleaseDragging();
        if (radialOpen) HandleWhileDragging(InventoryCasts());
    }

    /// <summary>Opens the item customizer on an item: its Favourite button marks it, CloseCustomizer closes it.</summary>
    public void OpenItemCustomizer(Item item)
    {
        customizedItem = item;
        itemCustomizer.SetActive(true);
        if (itemCustomizer.transform.Find("Favourite") != null) return;
        Customizer("Favourite", () => customizedItem.favourited = !customizedItem.favourited);
        Customizer("CloseCustomizer", CloseItemCustomizer);
    }

    void Customizer(string name, UnityEngine.Events.UnityAction act)
    {
        var go = new GameObject(name);
        go.transform.SetParent(itemCustomizer.transform);
        go.AddComponent<UnityEngine.UI.Button>().onClick.AddListener(act);
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void TryPickupFromWorld() { }

    /// <summary>The overlays that open over the game: the wound view, crafting, trading and the radial menu.</summary>
    public GameObject woundView, craftingPanel, tradeMenu;
    public bool radialOpen;

    public TraderScript currentTrader;
    public GameObject traderInventory;
    public int currentThreatTheme;
    public float threatMusicTime;
    Shaker _shaker;
    /// <summary>The camera's screen shake.</summary>
    public Shaker shaker => _shaker != null ? _shaker : (_shaker = GetComponent<Shaker>() ?? gameObject.AddComponent<Shaker>());
    public void RefreshTraderInventories() { }
    public void UpdateTradeTexts() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetIrradiateIntensity(float intensity) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void HandleScreenShaders() { }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void TryCraft() { }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void ApplyWoundItem() { }
    /// <summary>The item being dragged with the mouse, the open container and the depth meter of the HUD.</summary>
    public Item dragItem;
    public Container currentContainer;
    public GameObject containerMenu, depthMeter;
    public void OpenCraftScreen() { if (craftingPanel != null) craftingPanel.SetActive(!craftingPanel.activeSelf); }
    public void ToggleTradeMenu() { if (tradeMenu != null) tradeMenu.SetActive(!tradeMenu.activeSelf); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CloseContainer() { currentContainer = null; if (containerMenu != null) containerMenu.SetActive(false); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ToggleWoundView(bool open) { if (woundView != null) woundView.SetActive(open); }
    public void PlayUISound(UISoundType type, float volume) => PlayUISound(type);
    /// <summary>The name and the description shown when the cursor is over an item.</summary>
    public static (string, string) ItemHoverDescription(Item item) => (item != null ? item.fullName : "", "");
    // ---- the endings, the death screen and the camera's own body ----
    public bool blockItemUsage;
    public GameObject endScreen;
    public GameObject LOSHole;
    public Vector2 customLookPos;
    public bool selfDestructStarted;
    public bool wentToMainMenu;
    /// <summary>The ending cards shown, by type (0 death, 1 biopod, 2 escape).</summary>
    public readonly System.Collections.Generic.List<int> endSequences = new System.Collections.Generic.List<int>();

    public enum UISoundType { click, doorDenied, doorOpen, Success2, MouseClick, Deny }
    public void PlayUISound(UISoundType type) { }

    /// <summary>Leaves the run for the main menu: the run's world, the body and this camera go, the game loads its first scene.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ToMainMenu()
    {
        wentToMainMenu = true;
        if (WorldGeneration.world != null) Destroy(WorldGeneration.world.gameObject);
        if (body != null) Destroy(body.gameObject);
        Destroy(this);
        UnityEngine.SceneManagement.SceneManager.LoadScene(0);
    }

    /// <summary>The chip in the head goes off: the body dies after a few seconds.</summary>
    public void StartSelfDestruct()
    {
        if (selfDestructStarted) return;
        selfDestructStarted = true;
        StartCoroutine(SelfDestruct());
    }

    System.Collections.IEnumerator SelfDestruct()
    {
        yield return new WaitForSeconds(3f);
        if (body != null) body.alive = false;
    }

    /// <summary>The ending card of a type (0 the death screen, 1 the biopod, 2 the escape).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public System.Collections.IEnumerator EndSequence(int type)
    {
        endSequences.Add(type);
        yield return new WaitForSecondsRealtime(1f);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void HandleDeathScreen()
    {
        if (body != null && !body.alive && endScreen != null) endScreen.SetActive(true);
    }

    void LateUpdate() { HandleDeathScreen(); }

    public System.Collections.IEnumerator CommenceBlinding() { yield return new WaitForSeconds(1f); }

    /// <summary>Opens a container's menu with its contents.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OpenContainer(Container cont)
    {
        currentContainer = cont;
        if (containerMenu != null) containerMenu.SetActive(true);
        RepopulateContainer();
    }

    /// <summary>Redraws the open container's menu from its contents.</summary>
    public void RepopulateContainer() { }
}
