// Stand-in for the game's own classes (Assembly-CSharp): the player's camera, which knows the local body.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerCamera : MonoBehaviour
{
    public static PlayerCamera main;
    public Body body;

    protected virtual void Awake() { main = this; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void StartLiquidTransfer(WaterContainerItem wat1, WaterContainerItem wat2)
    {
        LiquidTransfer transfer = gameObject.AddComponent<LiquidTransfer>();
        transfer.transferFrom = wat1;
        transfer.transferTo = wat2;
    }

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
    public void DoAlert(string text, bool important)
    {
        alerts.Add(text);
        Debug.Log("[alert] " + text);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FlashBrief() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleBuildingHover(BuildingEntity build, out UsableObject usableObject) { usableObject = null; }

    /// <summary>The overlays that open over the game: the wound view, crafting, trading and the radial menu.</summary>
    public GameObject woundView, craftingPanel, tradeMenu;
    public bool radialOpen;

    public enum UISoundType { MouseClick, Deny, doorDenied, Success2 }
    public TraderScript currentTrader;
    public GameObject traderInventory;
    public bool tradeMenuOpen;
    public int currentThreatTheme;
    public float threatMusicTime;
    public Shaker shaker;
    public void PlayUISound(UISoundType type) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleTradeMenu() { tradeMenuOpen = !tradeMenuOpen; }
    public void RefreshTraderInventories() { }
    public void UpdateTradeTexts() { }
    public float irradiateIntensity;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetIrradiateIntensity(float intensity) { irradiateIntensity = intensity; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void HandleScreenShaders() { }
}
