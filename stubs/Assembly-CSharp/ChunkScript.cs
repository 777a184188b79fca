// Stand-in for the game's own classes (Assembly-CSharp): ChunkScript.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ChunkScript : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
    public Vector2Int pos;
    public Renderer renderer;
    public List<ISimEntity> containedEntities = new List<ISimEntity>();
}
