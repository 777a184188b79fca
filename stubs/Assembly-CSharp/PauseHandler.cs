// Stand-in for the game's own classes (Assembly-CSharp): the pause menu in a world.
using UnityEngine;

public class PauseHandler : MonoBehaviour
{
    public static PauseHandler main;
    public static bool paused;
    void Awake() { main = this; }
}
