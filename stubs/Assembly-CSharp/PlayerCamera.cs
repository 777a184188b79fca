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
}
