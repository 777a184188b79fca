// Stand-in for the game's own classes (Assembly-CSharp): the per-body helper the game's code reaches through
// a static instance (coroutines, achievements, sounds).
using UnityEngine;

public class CoUtils : MonoBehaviour
{
    static CoUtils _instance;
    public static CoUtils instance { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get => _instance; set => _instance = value; }
    void Awake() { if (instance == null) instance = this; }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void DoTimedOp(string id, System.Action operation, float duration) { }
}
