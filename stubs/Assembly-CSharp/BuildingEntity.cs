// Stand-in for the game's own classes (Assembly-CSharp): BuildingEntity.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BuildingEntity : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter2D(Collision2D collision) { }
}
