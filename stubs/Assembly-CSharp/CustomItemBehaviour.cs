// Stand-in for the game's own classes (Assembly-CSharp): CustomItemBehaviour.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CustomItemBehaviour : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CryoActivate() { }
}
