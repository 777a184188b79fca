// Stand-in for the game's own classes (Assembly-CSharp): the player's camera, which knows the local body.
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

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void TryPerformWorldActions() { }

    /// <summary>The item being dragged with the mouse, and where the drag began.</summary>
    public Item dragItem;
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
    private void HandleWhileDragging(System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult> uiCasts) { }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void HandleReleaseDragging() { dragItem = null; }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void TryPickupFromWorld() { }

    /// <summary>The overlays that open over the game: the wound view, crafting, trading and the radial menu.</summary>
    public GameObject woundView, craftingPanel, tradeMenu;
    public bool radialOpen;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void TryCraft() { }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void ApplyWoundItem() { }
}
