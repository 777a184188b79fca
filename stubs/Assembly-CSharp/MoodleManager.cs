// Stand-in for the game's own classes (Assembly-CSharp): the status icons of the local body.
using UnityEngine;

public class MoodleManager : MonoBehaviour
{
    public static MoodleManager main;
    public Body body;
    void Awake() { main = this; }
}
