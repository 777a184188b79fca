// Stand-in for the game's own classes (Assembly-CSharp): the per-body helper the game's code reaches through
// a static instance (coroutines, achievements, sounds).
using UnityEngine;

public class CoUtils : MonoBehaviour
{
    public static CoUtils instance;
    void Awake() { if (instance == null) instance = this; }
}
