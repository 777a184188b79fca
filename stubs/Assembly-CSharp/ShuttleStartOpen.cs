// Stand-in for the game's own classes (Assembly-CSharp): the opening shuttle's doors at the start of a run.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShuttleStartOpen : MonoBehaviour
{
    public GameObject[] doors = new GameObject[0];

    /// <summary>Places the door where the layer put it (the world generator's roll).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { }
}
