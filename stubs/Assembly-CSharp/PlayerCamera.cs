// Stand-in for the game's own classes (Assembly-CSharp): the player's camera, which knows the local body.
using UnityEngine;

public class PlayerCamera : MonoBehaviour
{
    public static PlayerCamera main;
    public Body body;

    protected virtual void Awake() { main = this; }

    public enum SpeedType { NORMAL, FAST, SUPERFAST }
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

    /// <summary>The overlays that open over the game: the wound view, crafting, trading and the radial menu.</summary>
    public GameObject woundView, craftingPanel, tradeMenu;
    public bool radialOpen;

    /// <summary>The item being dragged with the mouse, the open container and the depth meter of the HUD.</summary>
    public Item dragItem;
    public Container currentContainer;
    public GameObject containerMenu, depthMeter;
    public void OpenCraftScreen() { if (craftingPanel != null) craftingPanel.SetActive(!craftingPanel.activeSelf); }
    public void ToggleTradeMenu() { if (tradeMenu != null) tradeMenu.SetActive(!tradeMenu.activeSelf); }
    public void CloseContainer() { currentContainer = null; if (containerMenu != null) containerMenu.SetActive(false); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ToggleWoundView(bool open) { if (woundView != null) woundView.SetActive(open); }
    public enum UISoundType { Success, Success2, Fail, Click }
    public UISoundType? lastUISound;
    public void PlayUISound(UISoundType type, float volume) { lastUISound = type; }
    /// <summary>The name and the description shown when the cursor is over an item.</summary>
    public static (string, string) ItemHoverDescription(Item item) => (item != null ? item.fullName : "", "");
}
