// Stand-in for the game's own classes (Assembly-CSharp): the trader.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TraderScript : MonoBehaviour
{
    public Body body { [MethodImpl(MethodImplOptions.NoInlining)] get => PlayerCamera.main != null ? PlayerCamera.main.body : null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropInventory() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUse() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryHug() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AskToMove() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Threaten() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiveItem(Item item) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnWillRenderObject() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PromptResponse(string textType) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Swing() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoRest() { }
}
